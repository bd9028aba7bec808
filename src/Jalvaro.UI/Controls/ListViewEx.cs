using System.Windows.Controls;
using System.Windows.Input;
using Jalvaro.UI.Utilities;

namespace Jalvaro.UI.Utilities
{
    /// <summary>
    /// Handles the copy command of a list; returns true when the copy was handled.
    /// </summary>
    public delegate bool CopyCallback(object sender, ExecutedRoutedEventArgs e);
}

namespace Jalvaro.UI.Controls
{
    /// <summary>
    /// A list view whose copy command (Ctrl+C) is handed to CopyCallback while items are selected.
    /// </summary>
    public class ListViewEx : ListView
    {
        public CopyCallback CopyCallback { get; set; }

        public ListViewEx()
        {
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
                (sender, e) => e.Handled = CopyCallback != null && CopyCallback(sender, e),
                (sender, e) => e.CanExecute = CopyCallback != null && SelectedItems.Count > 0));
        }
    }
}
