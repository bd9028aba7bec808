/*
 * Window contract with two callback channels. WindowEvents tells listeners of a UIWindowEvent with
 * some data. WindowHooks lets handlers step into a UIWindowHook case. The settable properties set
 * the title, open state, scale, placement against a target, display bounds, resize and close
 * modes, z-order, and which title-bar actions are allowed. Others set saved location,
 * size-to-content animation, content, open and close animations, blur, colors and opacity.
 */
using Jalvaro;

namespace Jalvaro.UI {
    public delegate void UIWindowEventDelegate(IUIWindow window,
        UIWindowEvent windowEvent, object data);

    /// <summary>
    /// The data argument is passed by ref, so a hook handler can replace the object the caller sees
    /// afterwards. The handler also returns a bool result.
    /// </summary>
    public delegate bool UIWindowHookDelegate(IUIWindow window,
        UIWindowHook windowhook, ref object data);

    public interface IUIWindow {
        event UIWindowEventDelegate WindowEvents;
        event UIWindowHookDelegate WindowHooks;

        IItemContainer Config { get; set; }
        string Title { get; set; }
        bool IsOpen { get; set; }
        double Scale { get; set; }
        object PlacementTarget { get; set; }
        UIPlacementMode PlacementMode { get; set; }
        bool PlacementOutsideParent { get; set; }
        UIDisplayBounds DisplayBounds { get; set; }
        UIResizeMode ResizeMode { get; set; }
        UICloseMode CloseMode { get; set; }
        ZOrder ZOrder { get; set; }
        bool IsTitleVisible { get; set; }
        bool ShowInTaskbar { get; set; }
        bool CanPin { get; set; }
        bool CanMinimize { get; set; }
        bool CanMaximize { get; set; }
        bool CanMove { get; set; }
        bool CanClose { get; set; }
        bool RememberLocation { get; set; }
        UISizeToContentAnimation SizeToContentAnimation { get; set; }
        bool IsPositionAndSizeFrozen { get; set; }
        object Content { get; set; }
        UIAnimation OpenAnimation { get; set; }
        UIAnimation CloseAnimation { get; set; }
        bool Blur { get; set; }
        uint BorderColor { get; set; }
        uint Color { get; set; }
        double Opacity { get; set; }
    }
}
