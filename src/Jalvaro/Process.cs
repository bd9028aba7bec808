namespace Jalvaro
{
    using Storage;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security.Principal;
    using System.Threading;

    /// <summary>
    /// Provides information about the current process and utilities related
    /// to shutting down the host service.
    /// </summary>
    public static class Process
    {
        /// <summary>
        /// Friendly name of this process.
        /// </summary>
        private static string name = null;

        /// <summary>
        /// Path to the component assembly.
        /// </summary>
        private static string componentPath = null;

        /// <summary>
        /// Path to working folder.
        /// </summary>
        private static string workingFolder = null;

        /// <summary>
        /// Process configuration.
        /// </summary>
        private static ItemStore configStore = null;

        /// <summary>
        /// Configuration file path.
        /// </summary>
        private static string configFile = null;

        /// <summary>
        /// Log file listener.
        /// </summary>
        private static LogListenerFile logFileListener = null;

        /// <summary>
        /// Determines if a console should be allocated for this process if the process does
        /// not want to run as a Windows service.
        /// </summary>
        public static bool UseConsole = true;

        /// <summary>
        /// Determines if the process startup has been run.
        /// </summary>
        private static bool startupComplete = false;

        /// <summary>
        /// Determines if a console is registered.
        /// </summary>
        private static bool consoleRegistered = false;

        /// <summary>
        /// Determines if a console is attached.
        /// </summary>
        private static bool consoleAttached = false;

        /// <summary>
        /// Determines if shutdown was signalled.
        /// </summary>
        private static bool shutdownSignalled = false;

        /// <summary>
        /// Event that is signalled when the process is shutting down.
        /// </summary>
        private static EventWaitHandle shutdownEvent = null;

        /// <summary>
        /// Process start/stop lock.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Process start/stop count.
        /// </summary>
        private static int globalCount = 0;

        /// <summary>
        /// Determines if the process is initialized.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// Determines if a console is attached.
        /// </summary>
        public static bool ConsoleAttached
        {
            get;
            private set;
        }

        /// <summary>
        /// Determines if a shutdown was signalled.
        /// </summary>
        public static bool Shutdown
        {
            get;
            private set;
        }

        /// <summary>
        /// Path to this executable.
        /// </summary>
        public static string FullExePath
        {
            get
            {
                if (Environment.IsMono)
                {
                    // Mono does not support looking up the main module here, so the first
                    // command-line argument is used as the executable path instead.
                    return System.Environment.GetCommandLineArgs()[0];
                }
                else
                {
                    // http://mono.1490590.n4.nabble.com/MainModule-FileName-td1523886.html
                    // mono (as of 3.12.1) does not support MainModule returning null.
                    System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                    // MainModule can be null on some runtimes, so fall back to the first
                    // command-line argument rather than dereferencing it.
                    if (currentProcess.MainModule == null)
                    {
                        return System.Environment.GetCommandLineArgs()[0];
                    }
                    return currentProcess.MainModule.FileName;
                }
            }
        }

        /// <summary>
        /// Friendly name for this process.
        /// </summary>
        public static string Name
        {
            get
            {
                // The name is worked out once and cached; a name passed to Initialize(name,
                // folder) takes precedence, since it is set before the first read.
                if (name == null)
                {
                    Assembly assembly = Assembly.GetEntryAssembly();
                    if (null != assembly)
                    {
                        name = assembly.GetName().Name;
                    }
                    else
                    {
                        // using FileEx could show different versions
                        name = Path.GetFileName(FullExePath);
                        // The hosting-process suffix is stripped before ".exe", because removing
                        // ".exe" first would leave "App.vshost" instead of "App". For example,
                        // "App.vshost.exe" becomes "App".
                        string suffix = ".vshost.exe";
                        int index = name.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
                        if (-1 != index)
                        {
                            // Replace removes every occurrence of the matched text, not only the
                            // one found at index, so a name containing the suffix twice loses
                            // both.
                            name = name.Replace(name.Substring(index, suffix.Length), "");
                        }
                        suffix = ".exe";
                        index = name.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
                        if (-1 != index)
                        {
                            name = name.Replace(name.Substring(index, suffix.Length), "");
                        }
                    }
                }
                return name;
            }

            private set
            {
                name = value;
            }
        }

        /// <summary>
        /// Path to the component assembly.
        /// </summary>
        public static string ComponentPath
        {
            get
            {
                return componentPath;
            }
        }

        /// <summary>
        /// Working folder for this process.
        /// </summary>
        public static string WorkingFolder
        {
            get
            {
                // The folder of the executing assembly is used, which can differ from the entry
                // executable's folder when this library is loaded from elsewhere.
                if (workingFolder == null)
                {
                    workingFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // A trailing separator is always added, so callers can append file names
                    // directly.
                    if (!workingFolder.EndsWith(Environment.SlashChar))
                    {
                        workingFolder += Environment.SlashChar;
                    }
                }
                return workingFolder;
            }

            private set
            {
                workingFolder = value;
                // The setter applies the same trailing-separator rule as the default; a null value
                // throws here.
                if (!workingFolder.EndsWith(Environment.SlashChar))
                {
                    workingFolder += Environment.SlashChar;
                }
            }
        }

        /// <summary>
        /// Unique User-defined name given to this process instance from
        /// the process configuration.
        /// </summary>
        public static string InstanceName
        {
            get
            {
                ItemContainer configurationBase = Configuration.Instance.GetContainer("Configuration");
                if (null != configurationBase)
                {
                    Item instanceItem = configurationBase.GetItem("InstanceName");
                    if (null != instanceItem)
                    {
                        // The item value is returned through dynamic, so a non-string value fails
                        // at runtime when converted to the string return type.
                        return instanceItem.Value;
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Path to the configuration file.
        /// </summary>
        private static string ConfigFile
        {
            get
            {
                // The path is cached on first use, so Name and WorkingFolder must be set before
                // anything reads ConfigFile; later changes do not move it. For example, name "Svc"
                // in folder "C:\App\" gives "C:\App\SvcConfig.xml".
                if (configFile == null)
                {
                    configFile = System.IO.Path.Combine(Process.WorkingFolder, Process.Name + "Config.xml");
                }
                return configFile;
            }
        }

        /// <summary>
        /// The level of log messages to write to the log file.
        /// </summary>
        public static LogLevel LogFileLevel {
			get
			{
				// This throws until Initialize has created the file listener, and again after Stop
				// has disposed it.
				return logFileListener.Level;
			}
			set
			{
				logFileListener.Level = value;
			}
        }

        /// <summary>
        /// Show help for the components at the given path.
        /// </summary>
        /// <param name="componentPath">Path to the component assembly.</param>
        public static void ShowHelp(string componentPath)
        {
            Components.Instance.ShowHelp(componentPath);
        }

        /// <summary>
        /// Install the components at the given path.
        /// </summary>
        /// <param name="componentPath">Path to the component assembly.</param>
        public static void Install(string componentPath)
        {
            Components.Instance.Install(componentPath);
        }

        /// <summary>
        /// Uninstall the components at the given path.
        /// </summary>
        /// <param name="componentPath">Path to the component assembly.</param>
        public static void Uninstall(string componentPath)
        {
            Components.Instance.Uninstall(componentPath);
        }

        /// <summary>
        /// Process initializer to be run at startup.
        /// </summary>
        static Process()
        {
			configStore = null;
			configFile = null;
            logFileListener = null;

            // defaults
            UseConsole = true;
			startupComplete = false;
			consoleRegistered = false;
			consoleAttached = false;
            shutdownSignalled = false;
            shutdownEvent = null;
			lockObject = new object();
			globalCount = 0;
			initialized = false;

			ConsoleAttached = false;
			Shutdown = false;

			// internal defaults/setup

			// instance name
			ItemContainer configurationBase = Configuration.Instance.GetContainer("Configuration");
			// The instance name defaults to the machine name; a value in the config file read
			// during Initialize can override it.
			configurationBase.Set("InstanceName", System.Environment.MachineName);

			// credentials
			Jalvaro.Security.Credentials.Initialize();

			// add default storage locations
			Jalvaro.Storage.Location.Initialize();

			// log thread id
			Log.Instance.ThreadEnabled = true;

			// init to write to Configuration/Log
			Log.Instance.Initialize(
				configurationBase.AddContainer("Log", Permissions.Add | Permissions.Modify)
                );

            // initialize authentication manager
            Jalvaro.Security.AuthenticationManager.Initialize();
        }

        /// <summary>
        /// Initialize the process.
        /// </summary>
        public static void Initialize()
        {
            // only once, until the last Stop
            if (!initialized)
            {
                // The flag is set first, so a repeated or re-entrant call does nothing even if a
                // later step throws.
                initialized = true;

                Log.Instance.LogUpdate += LogListenerEventLog.Instance.Output;

                // attach to console if this runs in a shell
                if (Environment.UserInteractive)
                {
                    // Attaching the console before the config file is read lets read errors show
                    // on the console.
                    AttachConsole();
                }

				ItemContainer configurationBase = Configuration.Instance.GetContainer("Configuration");

				// The components make their AutoStart container, which the config file fills.
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Components).TypeHandle);

				// load config file
				configStore = new ItemFileStore(ConfigFile, configurationBase);
				configStore.Read();

				// log file listener
				logFileListener = new LogListenerFile(Log.Instance, configurationBase.GetContainer("Log"), ConfigFile.Replace("Config.xml", ".log"));
            }
        }

        /// <summary>
        /// Logs unhandled exceptions of the application domain.
        /// </summary>
        /// <param name="sender">Event initiator.</param>
        /// <param name="args">Event parameters.</param>
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Log.Instance.Critical((Exception)args.ExceptionObject, "Unhandled exception. Is terminating: {0}. Exception object: {1}.", args.IsTerminating, args.ExceptionObject);
        }

        /// <summary>
        /// Initialize the process with a name and a working folder.
        /// </summary>
        /// <param name="name">Friendly name of this process.</param>
        /// <param name="workingFolder">Working folder for this process.</param>
		public static void Initialize(string name, string workingFolder)
        {
            Name = name;
            WorkingFolder = workingFolder;
            Initialize();
        }

        /// <summary>
        /// Start the process.
        /// </summary>
        /// <param name="componentPath">Path to the component assembly.</param>
		public static void Start(string componentPath = null)
        {
            lock (lockObject)
            {
                // The path is recorded on every call, but components are loaded only by the first
                // caller.
                Process.componentPath = componentPath;
                // Start and Stop are reference counted, so only the first Start loads components
                // and only the last Stop unloads them.
                if (0 == globalCount)
                {
                    Initialize();

                    if (!String.IsNullOrEmpty(componentPath))
                    {
                        Components.Instance.Load(componentPath, true);
                        Components.Instance.Start();
                    }
                    // The config file is watched only once components have been started.
                    ConfigMonitor.Add(configStore, false);

                    AppDomain.CurrentDomain.UnhandledException += Process.OnUnhandledException;
                }
                ++globalCount;
            }
        }

        /// <summary>
        /// Stop the process.
        /// </summary>
        public static void Stop()
        {
            lock (lockObject)
            {
                // A Stop with no matching Start leaves the count at zero and still runs the
                // cleanup below.
                if (0 != globalCount)
                {
                    if (0 == --globalCount)
                    {
                        Components.Instance.Stop();
                        Components.Instance.Unload();
                        ConfigMonitor.Remove(configStore);

                        AppDomain.CurrentDomain.UnhandledException -= Process.OnUnhandledException;
                    }
                }
                // This also runs when the count was already zero, so repeated Stop calls dispose
                // the log and detach the console again.
                if (0 == globalCount)
                {
                    // stop all dependencies before disposing of the logger
                    Log.Instance.Dispose();
                    // The event log listener is removed so that the next Start's Initialize does
                    // not leave it subscribed twice.
                    Log.Instance.LogUpdate -= LogListenerEventLog.Instance.Output;
                    // The next Start initializes again: file listener, event log and console.
                    initialized = false;

                    // detach the console (if we attached)
                    if (Environment.UserInteractive)
                    {
                        DetachConsole();
                    }

                    // close log file
                    if (logFileListener != null)
                    {
                        logFileListener.Dispose();
                        // The field is cleared so LogFileLevel cannot reach the disposed listener.
                        logFileListener = null;
                    }
                }
            }
        }

		/// <summary>
		/// Handler for console Ctrl-C/Ctrl-Break events.
		/// </summary>
		/// <param name="sender">Event initiator.</param>
		/// <param name="e">Event parameters.</param>
		private static void ConsoleCancelKeyPress(object sender,
			ConsoleCancelEventArgs e)
		{
			// Attaching or freeing the console can raise this event again, so only the first event
			// starts shutdown.
			if (!shutdownSignalled)
			{
				// cancel the ConsoleCancelKeyPress to avoid this function running again
				// this function will run again when it calls (a) AttachConsole to sync
				// the console or (b) when it calls FreeConsole to disconnect
				shutdownSignalled = e.Cancel = true;

				Log.Instance.Info("{0}({1}) is stopping...", Process.Name, System.Diagnostics.Process.GetCurrentProcess().Id);

				// signal subscribed managed applications to shutdown
				SignalShutdown();
			}
			else
			{
				// Console output is used here because the log may already be stopping.
				Console.WriteLine("{0}({1}) is avoiding duplicate shutdown initiation...", Process.Name, System.Diagnostics.Process.GetCurrentProcess().Id);
			}
		}

		/// <summary>
		/// Attach to the console if running interactively.
		/// </summary>
		private static void AttachConsole()
		{
			// Console setup runs at most once per process.
			if (!startupComplete)
			{
				if (UseConsole)
				{
                    // create a console to show log data
                    if (Environment.IsMono)
                    {
                        consoleRegistered = true;
                    }
                    else
                    {
                        // Attaching to the parent's console lets output appear in the shell that
                        // started the process; ATTACH_PARENT_PROCESS asks for the parent's console.
                        ConsoleAttached = consoleAttached = Native.Kernel32.AttachConsole(Native.Kernel32.ATTACH_PARENT_PROCESS);
                        if (!consoleAttached)
                        {
                            // A new console is created only if there is no parent console to
                            // attach to.
                            consoleAttached = Native.Kernel32.AllocConsole();
                        }

                        // The console counts as registered only if a window now exists, whether
                        // attached or newly created.
                        consoleRegistered = (IntPtr.Zero != Native.Kernel32.GetConsoleWindow());
                    }
					if (consoleRegistered)
					{
						// separate our output from any previous commands
						if (consoleAttached)
						{
							// The blank line keeps log output from running into the shell's prompt
							// line.
							Console.WriteLine("");
						}
						// Ctrl-C shutdown handling
						Console.CancelKeyPress += ConsoleCancelKeyPress;
                        Log.Instance.LogUpdate += LogListenerConsole.Instance.Output;
                    }
				}
				startupComplete = true;
			}
		}

		/// <summary>
		/// Detach from an attached console if running interactively.
		/// </summary>
		private static void DetachConsole()
		{
			if (startupComplete)
			{
				if (consoleRegistered)
				{
					// unsubscribe from process termination events (Ctrl-C)
					Console.CancelKeyPress -= ConsoleCancelKeyPress;
                    Log.Instance.LogUpdate -= LogListenerConsole.Instance.Output;
                }

                // FreeConsole is called only if this process attached or created the console.
                if (consoleAttached)
                {
                    Native.Kernel32.FreeConsole();
                }
			}
		}

		/// <summary>
		/// Initializes Shutdown subsystem.
		/// </summary>
		/// <param name="name">Unique name of this process.</param>
		public static void InitShutdownEvent(string name)
		{
			// Without a name the event is local to this process; with a name other processes can
			// open the same event and signal shutdown.
			if (String.IsNullOrEmpty(name))
			{
				// this thread determines when a shutdown is required
				shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
			}
			else
			{
				// The event is named from the name argument, so each named instance has its own.
				shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".ShutdownEvent");
			}
		}

		/// <summary>
		/// Signals subscribers to initiate shutdown.
		/// </summary>
		public static void SignalShutdown()
		{
			// Without InitShutdownEvent this does nothing, and Shutdown stays false.
			if (shutdownEvent != null)
			{
                Shutdown = shutdownEvent.Set();
			}
		}

		/// <summary>
		/// Waits for Shutdown subsystem to signal shutdown.
		/// </summary>
		public static void WaitForShutdownEvent()
		{
			// If the event was never created this returns at once instead of blocking.
			if (shutdownEvent != null)
			{
				shutdownEvent.WaitOne();
			}
		}
    }

    /// <summary>
    /// Events raised for configuration items.
    /// </summary>
    public class ItemEvents : Events<string, ItemEvent, Item>
    {
        /// <summary>
        /// Creates the item events.
        /// </summary>
        public ItemEvents() : base()
        {
        }
    }
}
