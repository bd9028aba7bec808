namespace Jalvaro.UI
{
    /// <summary>
    /// Content of a CalloutPopup that wants to know when the popup opens and closes.
    /// </summary>
    public interface IPopupContent
    {
        void Opened();
        void Closed();
    }
}
