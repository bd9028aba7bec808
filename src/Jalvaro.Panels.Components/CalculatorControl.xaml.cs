using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jalvaro.UI
{
    /// <summary>
    /// The Calculator tile: every button sends its own text through
    /// CalculatorCommands.CalculatorButtonClick. Operators apply in the order they are pressed, so
    /// 2 + 3 * 4 = gives 20.
    /// </summary>
    public partial class CalculatorControl : UserControl, IUIControl, IDisposable
    {
        private IUIControlInfo uiControlInfo;

        private double accumulator;
        private string pendingOperator;
        /// <summary>
        /// True when the next digit starts a new number instead of extending the one shown.
        /// </summary>
        private bool newEntry = true;

        public CalculatorControl()
        {
            InitializeComponent();
        }

        private double Current
        {
            get { return Double.Parse(displayTextBlock.Text, CultureInfo.InvariantCulture); }
            set { displayTextBlock.Text = value.ToString(CultureInfo.InvariantCulture); }
        }

        private void OnCalculatorButtonClick(object sender, ExecutedRoutedEventArgs e)
        {
            string key = (string)e.Parameter;
            switch (key)
            {
                case "C":
                    accumulator = 0;
                    pendingOperator = null;
                    newEntry = true;
                    Current = 0;
                    break;
                case "+":
                case "-":
                case "*":
                case "/":
                    if (!newEntry || null == pendingOperator)
                    {
                        accumulator = (null == pendingOperator) ? Current : Apply(accumulator, pendingOperator, Current);
                        Current = accumulator;
                    }
                    pendingOperator = key;
                    newEntry = true;
                    break;
                case "=":
                    if (null != pendingOperator)
                    {
                        Current = Apply(accumulator, pendingOperator, Current);
                        pendingOperator = null;
                    }
                    newEntry = true;
                    break;
                default:
                    // A digit or the decimal point.
                    if (newEntry || "0" == displayTextBlock.Text)
                    {
                        displayTextBlock.Text = ("." == key) ? "0" : String.Empty;
                        newEntry = false;
                    }
                    if ("." != key || !displayTextBlock.Text.Contains("."))
                    {
                        displayTextBlock.Text += key;
                    }
                    break;
            }
        }

        private static double Apply(double left, string op, double right)
        {
            switch (op)
            {
                case "+":
                    return left + right;
                case "-":
                    return left - right;
                case "*":
                    return left * right;
                default:
                    return left / right;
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

        public string DisplayName { get { return String.Empty; } }

        public UInt32 InitialColor
        {
            get
            {
                return 0xffffff;
            }
        }

        /// <summary>
        /// Valid only after Initialize has stored the host info.
        /// </summary>
        public Double InitialWidth
        {
            get
            {
                return uiControlInfo.Components.GetContentLength(ContentSize.Large);
            }
        }

        public Double InitialHeight
        {
            get
            {
                return uiControlInfo.Components.GetContentLength(ContentSize.Large);
            }
        }

        public ContentSize SupportedContentWidth { get { return ContentSize.Medium | ContentSize.Large; } }
        public ContentSize SupportedContentHeight { get { return ContentSize.Medium | ContentSize.Large; } }
        public AllowedOrientation SupportedOrientation { get { return AllowedOrientation.Both; } }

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
    }
}
