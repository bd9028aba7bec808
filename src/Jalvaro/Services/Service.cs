using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Jalvaro.Services
{
    ///<summary>Look up service results.</summary>
    public class LookupResult
    {
        /// <summary>
        /// Results of a process lookup, with samples keyed by process id and logs and
        /// configurations keyed by name.
        /// </summary>
        public ServiceProcess[] Processes { get; set; }
        public Dictionary<int,CounterSample[]> CounterSamples {get; set;}
        public Dictionary<string, LogEntry[]> TrailingLogEntries { get; set; }
        public Dictionary<string, IItemContainer> Configurations { get; set; }
    }

    ///<summary>Information about a service process.</summary>
    [DataContract]
    public class ServiceProcess
    {
        /// <summary>
        /// Process id as used by the process-related service operations.
        /// </summary>
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public string ProcessName { get; set; }
        [DataMember]
        public System.Diagnostics.ProcessPriorityClass BasePriority { get; set; }
        [DataMember]
        public string ProductVersion { get; set; }
        [DataMember]
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Memory used by the process, in bytes if taken from the usual process counters.
        /// </summary>
        [DataMember]
        public long MemoryUsage { get; set; }
    }

    ///<summary>Counter sample.</summary>
    [DataContract]
    public class CounterSample
    {
        /// <summary>
        /// Name of the counter the value belongs to.
        /// </summary>
        [DataMember]
        public string ID {get; set;}

        [DataMember]
        public long Value {get; set;}
    }

    ///<summary>Information required to establish a service.</summary>
    [DataContract]
    public class ServiceConfiguration
    {
        ///<summary>Display name of the service.</summary>
        [DataMember]
        public string Name { get; set; }
        ///<summary>Short description of the service.</summary>
        [DataMember]
        public string Description { get; set; }
        ///<summary>Path to the service executable.</summary>
        [DataMember]
        public string Path { get; set; }
        ///<summary>Optional path to the configuration.</summary>
        [DataMember]
        public string ConfigPath { get; set; }
        ///<summary>Directory of the file that is attempted to run.</summary>
        [DataMember]
        public string[] Arguments { get; set; }
        ///<summary>Interval in seconds to check whether an attempted process is still running.</summary>
        [DataMember]
        public int MonitorIntervalInSeconds { get; set; }
        ///<summary>Time in seconds to wait for an attempted process to finish exiting before it can be consider failed.</summary>
        [DataMember]
        public int ExitTimeoutInSeconds { get; set; }
        ///<summary>Index is the number of milliseconds before the next restart, respectively. The array index is incremented by the number of failures that have occured. If the index is greater than the length of the array, then the last delay is used each time. Leave index of zero empty.</summary>
        [DataMember]
        public int[] RestartDelaysInMilliseconds { get; set; }

    }

    ///<summary>Service services.</summary>
    [ServiceContract]
    public interface IServices
    {
        /// <summary>
        /// Operations are request-reply, so callers wait for each to finish or fault.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool IsProcessAlive(ServiceConfiguration serviceDetails, int id);
        [OperationContract(IsOneWay = false)]
        bool startProcess(ServiceConfiguration serviceDetails);
        [OperationContract(IsOneWay = false)]
        void stopProcess(ServiceConfiguration serviceDetails, int id);
        [OperationContract(IsOneWay = false)]
        void killProcess(ServiceConfiguration serviceDetails, int id);
        [OperationContract(IsOneWay = false)]
        void killAllProcesses(ServiceConfiguration serviceDetails);
        [OperationContract(IsOneWay = false)]
        ServiceProcess[] lookupAllProcessesByName();
        [OperationContract(IsOneWay = false)]
        int[] getActiveProcessIDs();
        [OperationContract(IsOneWay = false)]
        bool isApplicationIDActive(int id);
        [OperationContract(IsOneWay = false)]
        ServiceProcess getProcessInformation(int id);
        /// <summary>
        /// Returns a count, which lets the caller tell whether any process matched the names.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        int killAllProcessesByName(string[] names);
        [OperationContract(IsOneWay = false)]
        Dictionary<string, IItemContainer> getConfigurations();
        [OperationContract(IsOneWay = false)]
        CounterSample[] getCounterValues(int id);
        [OperationContract(IsOneWay = false)]
        Dictionary<string, LogEntry[]> getTrailingLogEntries();            
    }
}
