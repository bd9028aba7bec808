/*
 * Reads Windows performance counters either for the whole machine, when no process is given and Id
 * is -1, or for one process. The constructor queues counter creation on the thread pool and
 * returns at once, so each getter reads its counter field into a local and returns zero until that
 * counter exists. If creation fails, the error is logged and the counters not yet created stay
 * null. Getters call NextValue, and for rate counters such as processor time a first read can give
 * zero because it has no earlier sample to compare with.
 */
using System;
using System.Diagnostics;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Security.Permissions;
using System.Threading;

namespace Jalvaro.Diagnostic
{
    using Process = System.Diagnostics.Process;

    /// <summary>
    /// Monitors processor, memory, paging, thread and handle counters of the
    /// local machine or of a single process.
    /// </summary>
    public class ProcessInfo : IProcessInfo, IDisposable
    {
        internal Object locker;
        internal int asyncInitCount;

        private Process m_Process;
        private PerformanceCounter m_CounterCPU;
        private PerformanceCounter m_CounterUpTime;
        private PerformanceCounter m_CounterMemory;
        private PerformanceCounter m_CounterPaged;
        private PerformanceCounter m_CounterThreads;
        private PerformanceCounter m_CounterHandle;
        private int m_Id;

        public int Id
        {
            get { return m_Id; }
            private set { m_Id = value; }
        }

        public ProcessInfo(Process process = null)
        {
            asyncInitCount = 1;
            if (process == null)
            {
                // local system
                Id = -1;
                // The machine name is captured here and passed to the counters, so the queued work
                // reads this machine's counters.
                string name = Environment.MachineName;
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    try
                    {
                        // Machine-wide processor time on the _Total instance is already averaged
                        // over all cores, giving 0 to 100.
                        m_CounterCPU = new PerformanceCounter(@"Processor", @"% Processor Time", @"_Total", name);
                        m_CounterUpTime = new PerformanceCounter(@"System", @"System Up Time");
                        m_CounterPaged = new PerformanceCounter(@"Memory", @"Pages/sec", String.Empty, name);
                        // Thread and handle counts use the _Total instance of the Process
                        // category, which sums over all processes.
                        m_CounterThreads = new PerformanceCounter(@"Process", @"Thread Count", @"_Total");
                        m_CounterHandle = new PerformanceCounter(@"Process", @"Handle Count", @"_Total");
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Critical(ex);
                    }
                });
            }
            else
            {
                // local process
                m_Process = process;
                Id = process.Id;
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    try
                    {
                        // Per-process counters use the process name as the instance name and are
                        // opened read-only.
                        string instance = m_Process.ProcessName;
                        m_CounterCPU = new PerformanceCounter(@"Process", @"% Processor Time", instance, true);

                        // Falls back to the private working set when the category has no "Working
                        // Set" counter.
                        if (PerformanceCounterCategory.CounterExists(@"Working Set", @"Process"))
                        {
                            m_CounterMemory = new PerformanceCounter(@"Process", @"Working Set", instance, true);
                        }
                        else
                        {
                            m_CounterMemory = new PerformanceCounter(@"Process", @"Working Set - Private", instance, true);
                        }
                        m_CounterPaged = new PerformanceCounter(@"Process", @"<paged counter>", instance, true);
                        m_CounterThreads = new PerformanceCounter(@"Process", @"Thread Count", instance, true);
                        m_CounterHandle = new PerformanceCounter(@"Process", @"Handle Count", instance, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Critical(ex);
                    }
                });
            }
        }

        /// <summary>
        /// Return CPU load (0-100)
        /// </summary>
        public float CPUUtilization
        {
            get
            {
                if (m_CounterCPU != null)
                {
                    // The field is read again into a local because the catch below may clear it
                    // from another call.
                    var counter = m_CounterCPU;
                    if (counter != null)
                    {
                        try
                        {
                            if (m_Process != null)
                            {
                                // Per-process processor time counts each core up to 100%, so it is
                                // divided by the core count: 200 on a 4-core machine gives 50.
                                return counter.NextValue() / Environment.ProcessorCount;
                            }
                            else
                            {
                                return counter.NextValue();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing counter is dropped, so later reads return 0 without
                            // retrying.
                            m_CounterCPU = null;

                            Log.Instance.Error(ex);
                        }
                    }
                }
                return 0.0f;
            }
        }

        /// <summary>
        /// Total CPU execution times
        /// </summary>
        public TimeSpan CPUTime
        {
            get
            {
                var counter = m_CounterUpTime;
                // In machine mode this is the system uptime in seconds read from the counter; in
                // process mode it is the process's total processor time and needs no counter.
                if (counter != null || m_Process != null)
                {
                    if (m_Process == null)
                    {
                        return TimeSpan.FromSeconds(counter.NextValue());
                    }
                    else
                    {
                        return m_Process.TotalProcessorTime;
                    }
                }
                return TimeSpan.FromSeconds(0.0);
            }
        }

        /// <summary>
        /// Return memory used in bytes
        /// </summary>
        public float MemoryUsed
        {
            get
            {
                // Only process mode creates a memory counter, so machine mode returns 0.
                if (m_Process != null)
                {
                    var counter = m_CounterMemory;
                    if (counter != null)
                    {
                        return counter.NextValue();
                    }
                    return 0.0f;
                }
                return 0.0f;
            }
        }

        /// <summary>
        /// Return the total memory paged from/to disk since last calll
        /// </summary>
        public float MemoryPaged
        {
            get
            {
                // Machine mode reads Memory Pages/sec; process mode reads the counter created from
                // the Process category.
                var counter = m_CounterPaged;
                if (counter != null)
                {
                    return counter.NextValue();
                }
                return 0.0f;
            }
        }

        public float ThreadCount
        {
            get
            {
                var counter = m_CounterThreads;
                if (counter != null)
                {
                    return counter.NextValue();
                }
                return 0.0f;
            }
        }

        public float HandleCount
        {
            get
            {
                var counter = m_CounterHandle;
                if (counter != null)
                {
                    return counter.NextValue();
                }
                return 0.0f;
            }
        }

        /// <summary>
        /// Each existing counter is disposed and its field cleared, so the getters that read
        /// counters return zero afterwards.
        /// </summary>
        public void Dispose()
        {
            if (m_CounterCPU != null)
            {
                m_CounterCPU.Dispose();
                m_CounterCPU = null;
            }

            if (m_CounterUpTime != null)
            {
                m_CounterUpTime.Dispose();
                m_CounterUpTime = null;
            }

            if (m_CounterMemory != null)
            {
                m_CounterMemory.Dispose();
                m_CounterMemory = null;
            }

            if (m_CounterPaged != null)
            {
                m_CounterPaged.Dispose();
                m_CounterPaged = null;
            }

            if (m_CounterThreads != null)
            {
                m_CounterThreads.Dispose();
                m_CounterThreads = null;
            }

            if (m_CounterHandle != null)
            {
                m_CounterHandle.Dispose();
                m_CounterHandle = null;
            }
        }
    }
}
