using System;
using System.IO;
using Jalvaro;

namespace Jalvaro.UI
{
    /// <summary>
    /// Provides methods to manage the process.
    /// </summary>
    public static class UIApplication
    {
        public static UIComponents UIComponents
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes  <see cref="UIApplication"/> with specified company name.
        /// </summary>
        /// <param name="companyName">The company name.</param>
        public static void Initialize(string companyName = "Jalvaro")
        {
            // Only the first call has any effect. Later calls, even with another companyName, do
            // nothing.
            if (UIComponents == null)
            {
                // Assigned first, so this property also serves as the once-only flag.
                UIComponents = new UIComponents();
                
                 Process.UseConsole = CommandLine.Find(LucUI.I().c);

                // let's setup data directory
                string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), companyName + LucUI.I().S() + Process.Name);
                // The folder under the roaming ApplicationData path must exist before
                // Process.Initialize receives it.
                if (!Directory.Exists(dataRoot))
                {
                    Directory.CreateDirectory(dataRoot);
                }

                Process.Initialize(Process.Name, dataRoot);
            }
        }

        /// <summary>
        /// Starts the <see cref="UIApplication"/> instance.
        /// </summary>
        /// <param name="componentPath">The path to look for components.</param>
        public static void Start(string componentPath = null)
        {
            // initialize fields
            Process.Start(componentPath);

            // set component path
            componentPath = AppDomain.CurrentDomain.BaseDirectory;
            // Components load from BaseDirectory, or from its LucUI.I().a subfolder if that
            // exists. The argument only reaches Process.Start.
            if (Directory.Exists(componentPath + LucUI.I().a))
            {
                componentPath += LucUI.I().a;
            }


            // load components
            UIComponents.Load(componentPath, true);
        }

        /// <summary>
        /// Stops the <see cref="UIApplication"/> instance.
        /// </summary>
        public static void Stop()
        {
            // unload components
            if (UIComponents != null)
            {
                // The null check lets Stop run even when Initialize was never called.
                UIComponents.UnLoad();
            }

            // release fields
            Process.Stop();
        }
    }
}
