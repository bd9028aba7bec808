/*
 * Supplies a recycle-bin tile whose visuals come entirely from a XAML resource.
 * UIComponentRecycleBin returns a descriptor, and its generic base names RecycleBinControl as the
 * control type. That control refuses to construct unless Sign.IsMatch accepts the executing
 * assembly, then loads its markup once. Initialize stores the host info, which InitialWidth and
 * InitialHeight query for the Large content length, so it must run before either is read. Every
 * other IUIControl member returns a fixed value or does nothing.
 */
using Jalvaro.Security;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Jalvaro.UI
{
    public class UIComponentRecycleBin : UIComponentBase<RecycleBinControl>
    {
        public override UIComponentDescriptor Descriptor
        {
            get
            {
                var c = ComponentInfo.Components.CurrentCulture.Name;

                return new UIComponentDescriptor("RecycleBin", "RecycleBin");
            }
        }
    }

    public class RecycleBinControl : UserControl, IUIControl, IDisposable, IComponentConnector
    {
        private IUIControlInfo uiControlInfo;
        private Boolean _contentLoaded;

        public RecycleBinControl()
        {
            // Construction throws NotImplementedException when this check on the executing
            // assembly returns false, so no markup is loaded.
            if (!Sign.IsMatch(Assembly.GetExecutingAssembly(), null))
            {
                throw new NotImplementedException();
            }

            this.InitializeComponent();
        }

        #region IUIControl

        public object Data
        {
            get
            {
                return null;
            }
        }

        public UIControlFlags Flags
        {
            get
            {
                return UIControlFlags.None;
            }
        }

        public object TileContent
        {
            get
            {
                return this;
            }
        }

        public object SettingsContent
        {
            get
            {
                return null;
            }
        }

        public String DisplayName { get { return String.Empty; } }

        public UInt32 InitialColor
        {
            get
            {
                return 0xffffff;
            }
        }

        public Double InitialWidth
        {
            get
            {
                // Reading this or InitialHeight before Initialize dereferences a null
                // uiControlInfo.
                return this.uiControlInfo.Components.GetContentLength(ContentSize.Large);
            }
        }

        public Double InitialHeight
        {
            get
            {
                return this.uiControlInfo.Components.GetContentLength(ContentSize.Large);
            }
        }

        /// <summary>
        /// Width and height accept Small, Medium and Large, and any orientation is allowed, so the
        /// host may size the tile freely within those steps.
        /// </summary>
        public ContentSize SupportedContentWidth { get { return ContentSize.Small | ContentSize.Medium | ContentSize.Large; } }
        public ContentSize SupportedContentHeight { get { return ContentSize.Small | ContentSize.Medium | ContentSize.Large; } }
        public AllowedOrientation SupportedOrientation { get { return AllowedOrientation.Any; } }

        public void Initialize(IUIControlInfo uiControlInfo)
        {
            this.uiControlInfo = uiControlInfo;
        }

        public object Message(object data)
        {
            return null;
        }

        public void Pause()
        {
        }

        public void Resume()
        {
        }

        public void Dispose()
        {
        }

        #endregion IUIControl

        /// <summary>
        /// The _contentLoaded flag keeps the XAML from loading more than once per instance.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Uri resourceLocator = new Uri("/RecycleBin/RecycleBin.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        /// <summary>
        /// Only sets the loaded flag for whatever connection id arrives; no named elements are
        /// kept.
        /// </summary>
        void IComponentConnector.Connect(Int32 connectionId, Object target)
        {
            _contentLoaded = true;
        }
    }
}
