/*
 * Launches processes without letting failures escape, either on the calling thread or queued to
 * the thread pool, and trims this process's working set after a full garbage collection. Launch
 * failures are written to the console, not thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Jalvaro
{
    public static class ProcessEx
    {
        /// <summary>
        /// Passing -1 for both sizes asks Windows to remove as many pages as it can from the
        /// working set.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
        public static extern bool SetProcessWorkingSetSize(IntPtr proc, int min, int max);

        public static void SafeProcessStart(ProcessStartInfo startInfo)
        {
            try
            {
                // The returned Process is disposed at once, which releases the handle without
                // waiting for or ending the child; using also accepts the null returned when no
                // new process is started.
                using (System.Diagnostics.Process.Start(startInfo))
                {
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Failed to start {0}\n{1}", startInfo.FileName, ex));
            }
        }

        public static void StartBackgroundProcess(ProcessStartInfo startInfo, bool useThread = true)
        {
            try
            {
                // The try covers only the queuing; launch failures on the pool thread are reported
                // by SafeProcessStart.
                ThreadPool.QueueUserWorkItem(delegate (object o) { SafeProcessStart(startInfo); });
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Failed to start {0}\n{1}", startInfo.FileName, ex));
            }
        }

        public static void StartProcess(string fileName, string arguments = null, string workingDirectory = null, ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.WindowStyle = windowStyle;

            SafeProcessStart(startInfo);
        }

        public static void StartBackgroundProcess(string fileName, string arguments = null, string workingDirectory = null, ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.WindowStyle = windowStyle;

            StartBackgroundProcess(startInfo);
        }

        public static void EmptyMemorySync()
        {
            try
            {
                GC.Collect();
                // Finalizers run before the trim, and any failure in this method is ignored.
                GC.WaitForPendingFinalizers();

                using(System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
                {
                    SetProcessWorkingSetSize(process.Handle, -1, -1);
                }
            }
            catch
            {
            }
        }

        public static void EmptyMemory()
        {
            try
            {
                // Same work as EmptyMemorySync, on a pool thread so the caller does not block.
                ThreadPool.QueueUserWorkItem(delegate (object o) { EmptyMemorySync(); });
            }
            catch
            {
            }
        }
    }
}
