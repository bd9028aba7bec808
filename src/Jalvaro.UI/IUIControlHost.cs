namespace Jalvaro.UI {
    public interface IUIControlHost {
        ContentSize Width { get; }
        ContentSize Height { get; }

        /// <summary>
        /// Called by the hosted control when its initial size or flags change.
        /// </summary>
        void Invalidate();
        object Message(object data);
    }
}
