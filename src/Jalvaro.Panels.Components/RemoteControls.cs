/*
 * RemoteControl shows a live thumbnail of another application's window, matched by exact title and
 * class name, and passes mouse and key input to it. Initialize must run before the control loads,
 * because every event handler reads m_ControlInfo. WindowMonitor events for a matching window
 * queue SetSource on the Dispatcher, which sets the thumbnail target and the input handle.
 * OnAvailableSize and OnSizeChanged size the thumbnail from the long-side length the parent layout
 * assigns. Subclasses only choose the title and class pair and may adjust the window before
 * SetSource; Dispose undoes the subscriptions.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Runtime.InteropServices;
using Native;
using Jalvaro.Security;
using System.Reflection;

using Diagnostics = System.Diagnostics;
using Threading = System.Threading;
using Windows = System.Windows;

namespace Jalvaro.UI
{
    public partial class RemoteControl : System.Windows.Controls.UserControl, IUIControl, IDisposable
    {
        /// <summary>
        /// Receives the same window handle as the thumbnail target, so that input can be sent to
        /// the captured window.
        /// </summary>
        private RemoteWindowInput m_WindowInput;

        protected IUIControlInfo m_ControlInfo;

        private double m_InitialWidth;
        private double m_InitialHeight;

        protected string m_CaptureTitle;
        protected string m_ClassName;

        /// <summary>
        /// Starts at 0, so the first nonzero length from CheckAvailableLongSideSize counts as a
        /// change.
        /// </summary>
        private double m_LastAvailableLongSideSize;

        /// <summary>
        /// While true, OnAvailableSize offers the full long-side length instead of clamping to the
        /// actual size.
        /// </summary>
        private bool m_FirstLayout;

        private Window m_ParentWindow;
        /// <summary>
        /// Keeps AddHandler from subscribing to WindowMonitor.Events twice.
        /// </summary>
        private bool m_HasEventHandler;

        private UIControlFlags m_Flags;


        public RemoteControl()
        {
            // NaN until the first thumbnail SizeChanged gives real values.
            m_InitialWidth = double.NaN;
            m_InitialHeight = double.NaN;

            m_FirstLayout = true;

            // コンパイルしたアセンブリの署名を確認する
            if (!Sign.IsMatch(Assembly.GetExecutingAssembly(), null))
            {
                // Construction stops here unless Sign.IsMatch accepts the executing assembly, so
                // no field after this point is set.
                throw new NotImplementedException();
            }

            InitializeComponent();

            m_Flags = 0;

            // 入力をキャプチャするオブジェクトを作成する
            m_WindowInput = new RemoteWindowInput(this);

            // The delegate is bound to the virtual method, so a subclass override is the one the
            // thumbnail calls.
            thumbnail.AvailableSize = OnAvailableSize;

            Loaded += OnLoaded;

            MouseLeftButtonUp += OnMouseLeftButtonUp;

            MouseDown += OnMouseDown;
            IsKeyboardFocusWithinChanged += OnIsKeyboardFocusWithinChanged;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnIsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooks itself, so the window lookup and subscriptions below happen only on the
            // first Loaded.
            Loaded -= OnLoaded;

            AddHandler(true);

            thumbnail.SizeChanged += OnSizeChanged;

            // 親ウィンドウのプレビュー キー入力処理を登録する
            m_ParentWindow = Window.GetWindow(this);
            m_ParentWindow.PreviewKeyDown += OnParentPreviewKeyDown;
        }

        private IntPtr GetFocusHwnd()
        {
            // サムネイルのターゲットが属するスレッドからフォーカスを持つコントロールのウィンドウ ハンドルを取得する
            uint nProcessId;
            // The focus must be looked up on the GUI thread that owns the target window, not on
            // this process's thread.
            uint nThreadId = Native.User32.GetWindowThreadProcessId(thumbnail.Target, out nProcessId);
            Native.User32.GUITHREADINFO info = new Native.User32.GUITHREADINFO();
            // GetGUIThreadInfo needs cbSize set to the struct size; if the call fails, the zeroed
            // struct makes this method return IntPtr.Zero.
            info.cbSize = Marshal.SizeOf(info);
            Native.User32.GetGUIThreadInfo(nThreadId, ref info);

            return info.hwndFocus;
        }

        /// <summary>
        /// Only WM_KEYDOWN is posted, with lParam zero and no matching key-up, and e.Handled is
        /// left unset, so WPF still processes the key too.
        /// </summary>
        private void OnParentPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // キーボード フォーカスがこのコントロールに属する場合
            if (m_ControlInfo.ControlHost == m_ControlInfo.ControlGroup.Focus)
            {
                // フォーカスを持つウィンドウを見つける
                IntPtr hControlWnd = GetFocusHwnd();

                // 有効な場合
                if (IntPtr.Zero != hControlWnd)
                {
                    // 実行中のスレッドのキューにキー メッセージを投稿する
                    User32.PostMessage(hControlWnd, User32.WM_KEYDOWN, (IntPtr) KeyInterop.VirtualKeyFromKey(e.Key), IntPtr.Zero);
                }
            }
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // サムネイルが有効な場合、かつ、Alt キーが押されている場合
            if (IntPtr.Zero != thumbnail.Target && 0 != (Keyboard.Modifiers & ModifierKeys.Alt))
            {
                Native.User32.SetForegroundWindow(thumbnail.Target);
            }
        }

        private void AddHandler(bool add)
        {
            if (add)
            {
                if (!m_HasEventHandler)
                {
                    m_HasEventHandler = true;
                    WindowMonitor.Events += OnWindowMonitorEvent;
                }
            }
            else
            {
                // Removal is not guarded by the flag, so it runs whenever AddHandler is called
                // with false.
                m_HasEventHandler = false;
                WindowMonitor.Events -= OnWindowMonitorEvent;
            }
        }

        private void OnComponentEvent(object publisher, Enum e, object data)
        {
            // Only activation changes from this control's own group matter; the group's tab being
            // shown or hidden switches both the window monitoring and thumbnail drawing.
            if (m_ControlInfo.ControlGroup == publisher && e is UIControlGroupEvent)
            {
                switch ((UIControlGroupEvent)e)
                {
                    case UIControlGroupEvent.Activated:
                        AddHandler(true);

                        thumbnail.IsVisible = true;
                        break;
                    case UIControlGroupEvent.Deactivated:
                        AddHandler(false);

                        thumbnail.IsVisible = false;
                        break;
                }
            }
        }

        /// <summary>
        /// makeActualAvailable is always false. In a vertical layout with a long side of 200, the
        /// first pass offers width 200 and ends the first layout once ActualWidth equals 200; later
        /// passes offer Math.Min(200, ActualWidth), such as 180 when ActualWidth is 180. The other
        /// dimension is unbounded.
        /// </summary>
        protected virtual void OnAvailableSize(IntPtr hwnd, ref System.Windows.Size size, out bool makeActualAvailable)
        {
            // 使用可能なサイズは初回のみ効くようにする
            makeActualAvailable = false;

            // A changed long-side length starts a new first layout, so the control can grow to the
            // new length again.
            if (CheckAvailableLongSideSize())
            {
                m_FirstLayout = true;
            }

            // レイアウトの長辺方向である場合
            if (UIOrientation.Vertical == m_ControlInfo.ControlGroup.Layout.Orientation)
            {
                size.Height = double.PositiveInfinity;

                // 初回のレイアウトではない場合
                if (!m_FirstLayout)
                {
                    // 許可されたサイズと実際のサイズの小さい方に収める
                    size.Width = Math.Min(m_LastAvailableLongSideSize, this.ActualWidth);
                }
                // 初回のレイアウトである場合
                else
                {
                    size.Width = m_LastAvailableLongSideSize;

                    // 使用可能なサイズが、親のレイアウトした長辺の値と等しい場合
                    if (this.ActualWidth == m_LastAvailableLongSideSize)
                    {
                        m_FirstLayout = false;
                    }
                }
            }
            // レイアウトの短辺方向である場合
            else
            {
                size.Width = double.PositiveInfinity;

                // 初回のレイアウトではない場合
                if (!m_FirstLayout)
                {
                    // 許可されたサイズと実際のサイズの小さい方に収める
                    size.Height = Math.Min(m_LastAvailableLongSideSize, this.ActualHeight);
                }
                // 初回のレイアウトである場合
                else
                {
                    size.Height = m_LastAvailableLongSideSize;

                    // 使用可能なサイズが、親のレイアウトした長辺の値と等しい場合
                    if (this.ActualHeight == m_LastAvailableLongSideSize)
                    {
                        m_FirstLayout = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the length the host assigns along the layout's long side, with Thickness meaning
        /// the layout's own thickness, and caches it. Returns true only when the value differs from
        /// the cached one.
        /// </summary>
        private bool CheckAvailableLongSideSize()
        {
            // 親のレイアウトに設定された長辺の割り当て方法を取得する
            ContentSize allocation;
            if (UIOrientation.Vertical == m_ControlInfo.ControlGroup.Layout.Orientation)
            {
                allocation = m_ControlInfo.ControlHost.Width;
            }
            else
            {
                allocation = m_ControlInfo.ControlHost.Height;
            }
            double nLongSideSize;

            // レイアウトの太さを長辺のサイズにする割り当て方法である場合
            if (ContentSize.Thickness == allocation)
            {
                nLongSideSize = m_ControlInfo.Components.GetContentLength(m_ControlInfo.ControlGroup.Layout.Thickness);
            }
            // それ以外の場合
            else
            {
                // 割り当て方法をそのまま長辺のサイズにする
                nLongSideSize = m_ControlInfo.Components.GetContentLength(allocation);
            }

            // 使用可能な長辺のサイズが変わった場合
            if (nLongSideSize != m_LastAvailableLongSideSize)
            {
                m_LastAvailableLongSideSize = nLongSideSize;

                return true;
            }

            return false;
        }

        /// <summary>
        /// The long side takes the cached layout length and the other side takes the thumbnail's
        /// new size; for example, vertical with a cached 200 and a new height of 120 gives 200 by
        /// 120.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            CheckAvailableLongSideSize();

            // レイアウトの長辺方向である場合
            if (UIOrientation.Vertical == m_ControlInfo.ControlGroup.Layout.Orientation)
            {
                m_InitialWidth = m_LastAvailableLongSideSize;
                m_InitialHeight = e.NewSize.Height;
            }
            else
            {
                m_InitialWidth = e.NewSize.Width;
                m_InitialHeight = m_LastAvailableLongSideSize;
            }

            // 初期化サイズが変わったことを親に伝える
            m_ControlInfo.ControlHost.Invalidate();
        }

        /// <summary>
        /// A handle is stored only when no target is set or the new handle is zero, which clears
        /// it. Another nonzero handle while a target is set keeps the current target and only
        /// restarts the first layout and refreshes the thumbnail.
        /// </summary>
        protected virtual void SetSource(IntPtr hwnd)
        {
            // ターゲットが無効な場合、または、ハンドルが無効な場合
            if (IntPtr.Zero == thumbnail.Target || IntPtr.Zero == hwnd)
            {
                // The thumbnail and the input object always get the same handle.
                thumbnail.Target = m_WindowInput.Hwnd = hwnd;
            }
            // それ以外の場合
            else
            {
                m_FirstLayout = true;
                thumbnail.Refresh();
            }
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
                return m_Flags;
            }
            protected set
            {
                m_Flags = value;
            }
        }

        /// <summary>
        /// The control itself is the tile's visual content.
        /// </summary>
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

        public string DisplayName
        {
            get
            {
                return string.Empty;
            }
        }

        public UInt32 InitialColor
        {
            get
            {
                return 0xffffff;     // White color.
            }
        }

        public virtual double InitialWidth
        {
            get { return m_InitialWidth; }
        }

        public virtual double InitialHeight
        {
            get { return m_InitialHeight; }
        }

        public virtual ContentSize SupportedContentWidth
        {
            get { return ContentSize.Thickness; }
        }

        public virtual ContentSize SupportedContentHeight
        {
            get { return ContentSize.Thickness; }
        }

        public AllowedOrientation SupportedOrientation
        {
            get { return AllowedOrientation.Any; }
        }

        /// <summary>
        /// Must be called before Loaded and Dispose, both of which go through m_ControlInfo.
        /// </summary>
        public virtual void Initialize(IUIControlInfo uiControlInfo)
        {
            m_ControlInfo = uiControlInfo;

            // ハンドラを登録する
            m_ControlInfo.Components.Events += OnComponentEvent;
        }

        public object Message(object data)
        {
            // 処理しない
            return null;
        }

        public void Pause()
        {
            // 処理しない
        }

        public void Resume()
        {
            // 処理しない
        }

        /// <summary>
        /// Relies on Initialize having run, since m_ControlInfo is dereferenced unconditionally.
        /// </summary>
        public virtual void Dispose()
        {
            // 親ウィンドウのイベントを解除する
            if (null != m_ParentWindow)
            {
                m_ParentWindow.PreviewKeyDown -= OnParentPreviewKeyDown;
            }

            MouseLeftButtonUp -= OnMouseLeftButtonUp;

            // イベントを解除する
            m_ControlInfo.Components.Events -= OnComponentEvent;

            thumbnail.SizeChanged -= OnSizeChanged;

            // Unsubscribes from WindowMonitor whether or not the group ever activated.
            AddHandler(false);

            // 入力オブジェクトを破棄する
            m_WindowInput.Dispose();
        }
        #endregion

        /// <summary>
        /// Title and class are compared with string.Compare, which is case-sensitive and
        /// culture-aware, and both must match.
        /// </summary>
        private void OnWindowMonitorEvent(IntPtr owner, WindowAction action, IWindowInformation window)
        {
            switch (action)
            {
                case WindowAction.CreatedWindow:
                case WindowAction.TitleChanged:
                    if (0 == string.Compare(window.Title, m_CaptureTitle) &&
                        0 == string.Compare(window.ClassName, m_ClassName))
                    {
                        // SetSource is queued on this control's Dispatcher so the thumbnail and
                        // input state are changed on its UI thread; owner is captured by the
                        // lambda.
                        Dispatcher.BeginInvoke(Windows.Threading.DispatcherPriority.Normal, new Threading.SendOrPostCallback((state) => SetSource(owner)), null);
                    }
                    break;
                case WindowAction.ClosedWindow:
                    // A close is acted on only while a handle is held, and any closing window with
                    // the same title and class clears the source; owner is not compared with the
                    // held handle.
                    if (IntPtr.Zero != m_WindowInput.Hwnd &&
                        0 == string.Compare(window.Title, m_CaptureTitle) &&
                        0 == string.Compare(window.ClassName, m_ClassName))
                    {
                        Dispatcher.BeginInvoke(Windows.Threading.DispatcherPriority.Normal, new Threading.SendOrPostCallback((state) => SetSource(IntPtr.Zero)), null);
                    }
                    break;
            }
        }
    }

    public class iTunesBaseControl : RemoteControl
    {
        protected iTunesBaseControl()
        {
            try
            {
                // Starts the process only when none with this name is running. Any failure to
                // enumerate or start is swallowed, so construction still succeeds.
                Diagnostics.Process[] processes = Diagnostics.Process.GetProcessesByName(NativeStrings.iTunes);
                if (0 == processes.Length)
                {
                    Diagnostics.Process.Start(NativeStrings.iTunes);
                }
            }
            catch
            {
            }
        }
    }

    public class iTunesMainRemoteControl : iTunesBaseControl
    {
        public iTunesMainRemoteControl()
        {
            // The mouse-visibility flag is set only for the main iTunes control.
            Flags |= UIControlFlags.MouseAlwaysVisible;

            m_CaptureTitle = UIRemoteTitles.Items[UIRemoteTitleNames.iTunes].Title;
            m_ClassName = UIRemoteTitles.Items[UIRemoteTitleNames.iTunes].ClassName;
        }

        /// <summary>
        /// Reapplies the window's current width and height without moving, reordering or activating
        /// it, and then stores the handle through the base logic.
        /// </summary>
        protected override void SetSource(IntPtr source)
        {
            Native.User32.RECT rect;
            Native.User32.GetWindowRect(source, out rect);

            Native.User32.SetWindowPos(source, IntPtr.Zero, 0, 0, rect.Width, rect.Height, Native.User32.SWP_NOACTIVATE | Native.User32.SWP_NOMOVE | Native.User32.SWP_NOZORDER);

            base.SetSource(source);
        }
    }

    public class iTunesMiniRemoteControl : iTunesBaseControl
    {
        /// <summary>
        /// Both overrides return the base value, Thickness, unchanged.
        /// </summary>
        public override ContentSize SupportedContentWidth
        {
            get { return base.SupportedContentWidth; }
        }

        public override ContentSize SupportedContentHeight
        {
            get { return base.SupportedContentHeight; }
        }

        public iTunesMiniRemoteControl()
        {
            m_CaptureTitle = UIRemoteTitles.Items[UIRemoteTitleNames.iTunesMini].Title;
            m_ClassName = UIRemoteTitles.Items[UIRemoteTitleNames.iTunesMini].ClassName;
        }

        protected override void OnAvailableSize(IntPtr hwnd, ref System.Windows.Size size, out bool makeActualAvailable)
        {
            // Defers entirely to the base sizing logic.
            base.OnAvailableSize(hwnd, ref size, out makeActualAvailable);
        }
    }

    public class MediaPlayerMiniRemoteControl : RemoteControl
    {
        public MediaPlayerMiniRemoteControl()
        {
            // The title and class pair comes from the WindowsMediaPlayer entry in UIRemoteTitles.
            m_CaptureTitle = UIRemoteTitles.Items[UIRemoteTitleNames.WindowsMediaPlayer].Title;
            m_ClassName = UIRemoteTitles.Items[UIRemoteTitleNames.WindowsMediaPlayer].ClassName;
        }
    }
}
