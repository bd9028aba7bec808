namespace Jalvaro
{
    /// <summary>
    /// The IComponentHelp interface allow components to show help.
    /// </summary>
    public interface IComponentHelp
    {
        /// <summary>
        /// Takes no arguments, so the component decides how help is shown.
        /// </summary>
        void ShowHelp();
        void Initialize();
    }
}
