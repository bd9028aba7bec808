/*
 * Watches an external process, located through a callback, on one dedicated thread. The thread
 * polls until the callback returns a process, raises ProcessStarted, then waits on the process
 * handle and a shutdown event together, raises ProcessExited when the process ends, disposes it
 * and searches again. The first handler added to either event starts the thread, and Shutdown
 * stops and resets it so a later subscription starts a fresh one.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Jalvaro
{
    public delegate void ProcessStateChanged(System.Diagnostics.Process process);

    public class ProcessHealthMonitor
    {
        public event ProcessStateChanged ProcessStarted
        {
            add
            {
                m_ProcessStarted += value;
                // Initialize runs after the handler is stored, so the new thread sees it from its
                // first notification.
                Initialize();

                // A late subscriber is called at once with the process last found; the local copy
                // keeps the null check and the call on one object while the monitor thread
                // replaces the field.
                System.Diagnostics.Process currentProcess = m_Process;

                if (currentProcess != null)
                {
                    try
                    {
                        value(currentProcess);
                    }
                    catch
                    {
                    }
                }
            }

            remove
            {
                m_ProcessStarted -= value;
            }
        }

        public event ProcessStateChanged ProcessExited
        {
            add
            {
                m_ProcessExited += value;
                Initialize();
            }

            remove
            {
                m_ProcessExited -= value;
            }
        }

        private object m_Lock = new object();
        private IProcessHealthMonitorCallback m_ProcessHealthMonitorCallback;
        private ManualResetEvent m_ProcessEvent;
        private ManualResetEvent m_ShutdownEvent;
        private Thread m_MonitorThread;
        public bool m_IsRunning;
        private System.Diagnostics.Process m_Process;
        private ProcessStateChanged m_ProcessStarted;
        private ProcessStateChanged m_ProcessExited;

        public ProcessHealthMonitor(IProcessHealthMonitorCallback processHealthMonitorCallback)
        {
            m_ProcessHealthMonitorCallback = processHealthMonitorCallback;
        }

        private void Initialize()
        {
            if (m_MonitorThread == null)
            {
                // Both events exist before the thread starts because the loop uses them from its
                // first pass.
                m_ProcessEvent = new ManualResetEvent(false);
                m_ShutdownEvent = new ManualResetEvent(false);

                m_MonitorThread = new Thread(MonitorThread);
                m_MonitorThread.Start();
            }
        }

        /// <summary>
        /// Call only after a handler has been added, since the event and thread fields are null
        /// until then; Join waits for the loop to notice the event and leave.
        /// </summary>
        public void Shutdown()
        {
            m_ShutdownEvent.Set();
            m_MonitorThread.Join();

            m_ProcessEvent = null;
            m_ShutdownEvent = null;
            m_MonitorThread = null;
        }

        private void MonitorThread()
        {
            // An exception escaping the loop ends monitoring silently; no events follow until
            // Shutdown and a new subscription.
            try
            {
                while (true)
                {
                    // First find the process
                    try
                    {
                        m_Process = m_ProcessHealthMonitorCallback.FindProcess();
                    }
                    catch
                    {
                        m_Process = null;
                    }

                    // If the process doesn't exist, sleep
                    if (m_Process == null)
                    {
                        // A null result and a throwing callback both mean not found. The search
                        // repeats every 2 seconds, until Shutdown.
                        if (m_ShutdownEvent.WaitOne(2000))
                        {
                            break;
                        }
                        continue;
                    }

                    Notify(m_ProcessStarted, m_Process);
                    // The process handle replaces the event's own handle, so waiting on
                    // m_ProcessEvent waits for the process to exit; false leaves closing the
                    // handle to the Process object.
                    m_ProcessEvent.SafeWaitHandle = new SafeWaitHandle(m_Process.Handle, false);

                    WaitHandle.WaitAny(new WaitHandle[] { m_ProcessEvent, m_ShutdownEvent });

                    // If the shutdown event is set, then break from the loop.
                    if (m_ShutdownEvent.WaitOne(0))
                    {
                        break;
                    }

                    // Otherwise the process has exited, notify the exit handlers
                    Notify(m_ProcessExited, m_Process);

                    try
                    {
                        // Releases the handle before the next search assigns a new Process to
                        // m_Process.
                        m_Process.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private void Notify(ProcessStateChanged handlers, System.Diagnostics.Process process)
        {
            if (handlers != null)
            {
                Delegate[] eventHandlers = handlers.GetInvocationList();
                // Handlers run newest first, each in its own try, so one failure does not stop the
                // rest.
                Array.Reverse(eventHandlers);

                foreach (ProcessStateChanged eventHandler in eventHandlers)
                {
                    try
                    {
                        eventHandler(process);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
