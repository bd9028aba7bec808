using Jalvaro.Odj;
using Jalvaro.UI.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalvaro.UI
{
    /// <summary>
    /// The Audio UI component.
    /// </summary>
    public class UIComponentAudio : UIComponentBase<AudioControl>
    {
        /// <summary>
        /// Gets the component descriptor
        /// </summary>
        public override UIComponentDescriptor Descriptor
        {
            get
            {
                string cultureName = ComponentInfo.Components.CurrentCulture.Name;

                return new UIComponentDescriptor
                (
                    displayName: "Jalvaro.Panels.Components.Resources.UIComponentAudio.tga",
                    description: "Jalvaro.Panels.Components/UIComponentAudio"
                );
            }
        }

        public UIComponentAudio()
        {
            Framework.Sbp();
        }
    }

    /// <summary>
    /// The Audio UI control.
    /// </summary>
    public class AudioControl : System.Windows.Controls.UserControl, IUIControl, System.IDisposable, System.Windows.Markup.IComponentConnector
    {
        #region Construction
		bool _contentLoaded = false;
        IUIControlInfo _uiControlInfo;

        public AudioControl()
        {
			Framework.Sbp();
            if(!Jalvaro.Security.Sign.IsMatch(System.Reflection.Assembly.GetExecutingAssembly(), null))
            {
                throw new System.Security.SecurityException();
            }
            this.InitializeComponent();
        }
        #endregion

        #region Public Methods
        public object Data
        {
            get { return null; }
        }

        public UIControlFlags Flags
        {
            get { return UIControlFlags.None; }
        }

        public object TileContent
        {
            get { return this; }
        }

        public object SettingsContent
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return String.Empty; }
        }

        public uint InitialColor
        {
            get { return 0xffffff; }
        }

        public double InitialWidth
        {
            get { return Double.NaN; }
        }

        public double InitialHeight
        {
            get { return this._uiControlInfo.Components.GetContentLength(ContentSize.Medium); }
        }

        public ContentSize SupportedContentWidth
        {
            get { return ContentSize.Small; }
        }

        public ContentSize SupportedContentHeight
        {
            get { return ContentSize.Small; }
        }

        public AllowedOrientation SupportedOrientation
        {
            get { return AllowedOrientation.Vertical; }
        }

        public void Initialize(IUIControlInfo uiControlInfo)
        {
            this._uiControlInfo = uiControlInfo;
        }

        public object Message(object data)
        {
            return null;
        }

        public void Pause()
        {
            return;
        }

        public void Resume()
        {
            return;
        }

        public void Dispose()
        {
        }

        #endregion

        #region Generated Code

        #pragma warning disable 1591

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {	
			if (_contentLoaded)
            {
                return;
            }
			_contentLoaded = true;
            
			System.Uri resourceLocater = new System.Uri("/Jalvaro.Panels.Components;component/uicomponents/uicomponentaudio.xaml",
                        System.UriKind.Relative);

            #line 1 "..\..\..\..\..\UIComponents\UIComponentAudio.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
			this._contentLoaded = true;
        }

        #pragma warning restore 1591
        #endregion
    }
}
