/*
 * Status bar control that publishes itself through a static Instance property and exposes a
 * write-only Text that sets the statusText element's text.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvaro.UI
{
    /// <summary>
    /// MainStatusbar.xaml の相互作用ロジック
    /// </summary>
    public partial class MainStatusbar
    {
        #region インスタンス
        /// <summary>
        /// インスタンス
        /// </summary>
        static private MainStatusbar _instance;

        /// <summary>
        /// インスタンス
        /// </summary>
        static public MainStatusbar Instance
        {
            // This returns whichever status bar was constructed last, or null if none has been
            // created.
            get{ return _instance; }
            private set { _instance = value; }
        }
        #endregion

        #region メソッド
        /// <summary>
        /// 表記テキスト
        /// </summary>
        public string Text
        {
            // statusText exists only after InitializeComponent, so this works only on a fully
            // constructed instance.
            set{ this.statusText.Text = value; }
        }

        #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainStatusbar()
        {
            // Instance is assigned before InitializeComponent runs, so each new status bar
            // replaces the previous one as Instance.
            Instance = this;
            InitializeComponent();
        }
        #endregion
    }
}
