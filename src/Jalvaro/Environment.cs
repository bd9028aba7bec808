using System;

namespace Jalvaro
{
    /// <summary>
    /// The runtime facts the library needs, beside those of System.Environment that it forwards.
    /// </summary>
    internal static class Environment
    {
        // Separator of item paths and file paths.
        public static readonly string SlashChar = System.IO.Path.DirectorySeparatorChar.ToString();

        public static readonly bool IsMono = null != Type.GetType("Mono.Runtime");

        public static string NewLine { get { return System.Environment.NewLine; } }

        public static string MachineName { get { return System.Environment.MachineName; } }

        public static int ProcessorCount { get { return System.Environment.ProcessorCount; } }

        // Mono reports no user for every process, so there a process with a terminal counts as
        // interactive.
        public static bool UserInteractive { get { return IsMono ? !Console.IsInputRedirected : System.Environment.UserInteractive; } }

        public static OperatingSystem OSVersion { get { return System.Environment.OSVersion; } }

        public static string[] GetCommandLineArgs()
        {
            return System.Environment.GetCommandLineArgs();
        }
    }
}
