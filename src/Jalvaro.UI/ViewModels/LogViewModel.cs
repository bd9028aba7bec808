using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Jalvaro.UI.Models;

namespace Jalvaro.UI.ViewModels
{
    /// <summary>
    /// The entries of the process log, in the order written, from the moment this model is made.
    /// Entries arrive on any thread and are added on the thread that made the model.
    /// </summary>
    public class LogViewModel
    {
        private readonly Dispatcher dispatcher;

        public ObservableCollection<LogModel> Logs { get; private set; }

        public LogViewModel()
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            Logs = new ObservableCollection<LogModel>();
            Log.Instance.LogUpdate += OnLogUpdate;
        }

        private void OnLogUpdate(ILog log, ILogEntry logEntry)
        {
            dispatcher.BeginInvoke(new Action(() => Logs.Add(new LogModel(logEntry))));
        }
    }
}
