/*
 * Code-behind for a log list that fills the inner listView from a view model and handles its copy
 * command. The constructor hands OnCopy to listView as its copy callback. OnCopy writes each
 * selected log entry's ToString() as one line of text on the clipboard. The ViewModel setter
 * points ItemsSource at the view model's Logs collection.
 */
using System.Text;
using System.Windows;
using System.Windows.Input;
using Jalvaro.UI.Models;
using Jalvaro.UI.Utilities;
using Jalvaro.UI.ViewModels;

namespace Jalvaro.UI.Controls
{
    /// <summary>
    /// LogListView.xaml の相互作用ロジック
    /// </summary>
    public partial class LogListView
    {
        /// <summary>
        /// ビューモデル
        /// </summary>
        private LogViewModel _viewModel;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LogListView()
            : base()
        {
            // listView is created by InitializeComponent, so this call must come before the
            // callback is assigned.
            InitializeComponent();
            // From here on, copying in listView is delegated to OnCopy instead of any default copy
            // behaviour.
            this.listView.CopyCallback = this.OnCopy;
        }

        #region メソッド
        /// <summary>
        /// コピーのデリゲートの定義
        /// </summary>
        /// <param name="sender">send</param>
        /// <param name="e">e</param>
        /// <returns>true : 処理完了</returns>
        protected bool OnCopy(object sender, ExecutedRoutedEventArgs e)
        {
            // The text is built up first and put on the clipboard in a single write.
            var logInfo = new StringBuilder();

            // The lock is taken on listView itself, so every selected item is read while the lock
            // is held.
            lock (this.listView)
            {
                foreach (var item in this.listView.SelectedItems)
                {
                    var logData = item as LogModel;
                    // Each item ends with a line break, so two selected entries give two lines of
                    // text.
                    logInfo.AppendLine(logData.ToString());
                }

                // With no selection, this writes an empty string to the clipboard.
                Clipboard.SetText(logInfo.ToString());
            }

            // Returning true tells the caller that the copy has been handled.
            return true;
        }

        #endregion

        #region プロパティ
        /// <summary>
        /// ビューモデル
        /// </summary>
        public LogViewModel ViewModel
        {
            get
            {
                return this._viewModel;
            }

            set
            {
                this._viewModel = value;
                // The list shows the Logs collection of the view model that was assigned most
                // recently.
                this.listView.ItemsSource = this._viewModel.Logs;
            }
        }
        #endregion
    }
}
