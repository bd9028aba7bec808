namespace Jalvaro.UI.Component {
    /// <summary>
    /// Called for each control a group creates, in place of the control's own Initialize: the
    /// handler gives the control its host and initializes it.
    /// </summary>
    public delegate void UIControlInitialize(UIControlInfo uiControlInfo);

    /// <summary>
    /// The side of a control group that its owner drives: start, stop, order and focus.
    /// </summary>
    public interface IUIPrivateControlGroup : IUIControlGroup {
        UIControlInitialize UIControlInitialize { get; set; }

        void Start();
        void Stop();
        bool MoveDown(IUIControlInfo controlInfo);
        void SetFocus(IUIControlHost uiControlHost);
    }
}
