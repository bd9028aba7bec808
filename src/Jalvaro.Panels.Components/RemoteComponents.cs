/*
 * Declares three panel components, each pairing a remote-control type with a descriptor made from
 * a NativeStrings display name and the component's own type name. UIRemoteComponent<T> adds
 * nothing to UIComponentBase<T> beyond grouping these types.
 */
using Native;

namespace Jalvaro.UI
{
    public abstract class UIRemoteComponent<T> : UIComponentBase<T> where T : IUIControl
    {
    }

    [UIComponentAttribute()]
    public class iTunesRemoteComponent : UIRemoteComponent<iTunesMainRemoteControl>
    {
        public iTunesRemoteComponent()
        {
        }

        /// <summary>
        /// Each get builds a new descriptor; the second argument comes from nameof, so renaming the
        /// class changes the identifier the descriptor carries.
        /// </summary>
        public override UIComponentDescriptor Descriptor
        {
            get
            {
                string language = ComponentInfo.Components.CurrentCulture.Name;

                return new UIComponentDescriptor(NativeStrings.iTunes, nameof(iTunesRemoteComponent));
            }
        }
    }

    [UIComponentAttribute()]
    public class iTunesMiniRemoteComponent : UIRemoteComponent<iTunesMiniRemoteControl>
    {
        public override UIComponentDescriptor Descriptor
        {
            get
            {
                string language = ComponentInfo.Components.CurrentCulture.Name;

                return new UIComponentDescriptor(NativeStrings.iTunesMini, nameof(iTunesMiniRemoteComponent));
            }
        }
    }

    /// <summary>
    /// Unlike the two iTunes components, this class carries no UIComponentAttribute.
    /// </summary>
    public class MediaPlayerMiniRemoteComponent : UIRemoteComponent<MediaPlayerMiniRemoteControl>
    {
        public override UIComponentDescriptor Descriptor
        {
            get
            {
                string language = ComponentInfo.Components.CurrentCulture.Name;

                return new UIComponentDescriptor(NativeStrings.WindowsMediaPlayer, nameof(MediaPlayerMiniRemoteComponent));
            }
        }
    }
}
