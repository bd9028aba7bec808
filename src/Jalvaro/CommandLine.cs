using System;
using System.Linq;

namespace Jalvaro
{
    /// <summary>
    /// Switches start with '/' or '-'; any other argument counts as a file argument.
    /// </summary>
    public static class CommandLine
    {
        /// <summary>
        /// Search command line. ('/name')
        /// </summary>
        /// <param name="name">Name of switch.</param>
        /// <returns>Returns true if switch was found.</returns>
        public static bool Find(string name)
        {
            string value = null;
            return Get(Environment.GetCommandLineArgs(), name, ref value);
        }

        /// <summary>
        /// Search command line. ('/name')
        /// </summary>
        /// <param name="args">Args to parse.</param>
        /// <param name="name">Name of switch.</param>
        /// <returns>Returns true if switch was found.</returns>
        public static bool Find(string[] args, string name)
        {
            string value = null;
            return Get(args, name, ref value);
        }

        /// <summary>
        /// Search command line. ('/name:value')
        /// </summary>
        /// <param name="name">Name of switch.</param>
        /// <param name="value">Value of switch.</param>
        /// <returns>Returns true if switch was found.</returns>
        public static bool Get(string name, ref string value)
        {
            return Get(System.Environment.GetCommandLineArgs(), name, ref value);
        }

        /// <summary>
        /// Search command line. ('/name:value')
        /// </summary>
        /// <param name="args">Args to parse.</param>
        /// <param name="name">Name of switch.</param>
        /// <param name="value">Value of switch.</param>
        /// <returns>Returns true if switch was found.</returns>
        public static bool Get(string[] args, string name, ref string value)
        {
            // Parse the arguments
            bool found = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Find and validate the switch
                string arg = args[i].TrimStart('/', '-');
                // Prefix match, ignoring case: for name "log", both "/log" and "/logfile:x" match,
                // the latter leaving "file:x", which is skipped.
                if (arg.StartsWith(name, System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // Get the value portion
                    arg = arg.Substring(name.Length);

                    // No value
                    if (string.Empty == arg)
                    {
                        // A bare switch doesn't stop the scan, so a later "/name:value" can still
                        // supply the value.
                        found = true;
                    }
                    else if (':' == arg[0] || '=' == arg[0])
                    {
                        found = true;

                        // Remove starting separator and keep the value only if it is not empty
                        arg = arg.TrimStart(':', '=');
                        arg = arg.Trim();
                        if (string.Empty != arg)
                        {
                            value = arg;
                        }
                        break;
                    }
                }
            }

            // Not found
            return found;
        }

        /// <summary>
        /// Search command line for the argument at index (/ type switches are skipped).
        /// </summary>
        /// <param name="index">Index to search for (0-ordered).</param>
        /// <param name="value">Value.</param>
        /// <returns>Returns true if argument at index was found.</returns>
        public static bool GetFile(int index, ref string value)
        {
            // Skips args[0], the program path, so index 0 is the first real file argument.
            return GetFile(Environment.GetCommandLineArgs().Skip(1).ToArray(), index, ref value);
        }

        /// <summary>
        /// Search command line for the argument at index (/ type switches are skipped).
        /// </summary>
        /// <param name="args">Args to parse.</param>
        /// <param name="index">Index to search for (0-ordered).</param>
        /// <param name="value">Value.</param>
        /// <returns>Returns true if argument at index was found.</returns>
        public static bool GetFile(string[] args, int index, ref string value)
        {
            int count = 0;
            for (int i = 0; i < args.Length; i++)
            {
                // Ignore switches; an empty argument counts as a file argument
                switch (args[i].Length > 0 ? args[i][0] : ' ')
                {
                    case '-':
                    case '/':
                        continue;
                }

                // Find matching index
                if (count++ == index)
                {
                    value = args[i];
                    return true;
                }
            }
            
            // Not found
            return false;
        }
    }
}
