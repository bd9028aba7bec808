using System;
using System.IO;
using System.Windows;
using Jalvaro.Storage;
using Jalvaro.UI;

namespace Jalvaro.Shell
{
    /// <summary>
    /// The shell's start: sets the UI application going and shows the dashboard until it closes.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // The tiles are kept under Configuration/Dashboard, which the process configuration
            // file saves. It exists before UIApplication reads that file, so the file can fill it.
            ItemContainer config = Configuration.Instance.GetContainer("Configuration").AddContainer("Dashboard", Attributes.None, Permissions.All);

            UIApplication.Initialize();
            NativeUI.Initialize();
            UIApplication.Start();

            // A first run shows the tiles that the file shipped with the program lists.
            if (0 == config.Items.Count)
            {
                using (var defaults = new ItemFileStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dashboard.xml"), Configuration.Instance.GetContainer("Configuration")))
                {
                    defaults.Read();
                }
            }

            var application = new Application();
            application.Exit += (sender, e) => UIApplication.Stop();
            application.Run(new DashboardWindow(config));
        }
    }
}
