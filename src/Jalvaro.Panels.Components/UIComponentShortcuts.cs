namespace Jalvaro.UI
{
    /// <summary>
    /// Shortcuts tile: the links pinned in %AppData%\Jalvaro\Shortcuts and the programs running.
    /// </summary>
    [UIComponentAttribute]
    public class UIComponentShortcuts : UIComponentBase<ShortcutsControl>
    {
        public override UIComponentDescriptor Descriptor
        {
            get
            {
                return new UIComponentDescriptor("Shortcuts", "Shortcuts");
            }
        }
    }
}
