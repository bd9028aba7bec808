using System;
using System.Collections.Generic;

namespace Jalvaro
{
    /// <summary>
    /// Leveled logging service; entries below Level are dropped before any formatting or stack walk
    /// is done.
    /// </summary>
    public interface ILog
    {
        ///<summary>Controls whether data is included that identifies the origin of the status data.</summary>
        bool CallerInfoEnabled { get; set; }

        ///<summary>Determines whether the log processing thread is active or not.</summary>
        bool ThreadEnabled { get; set; }

        ///<summary>Controls whether data is included that identifies the source file.</summary>
        bool FileInfoEnabled { get; set; }

        ///<summary>Determines the level of status data to be processed.</summary>
        LogLevel Level { get; set; }

        ///<summary>Checks whether a specific level of log data is enabled for processing.</summary>
        bool IsEnabled(LogLevel level);

        /// <summary>
        /// Binds the log level to an item in the given container so later changes to that item
        /// change Level.
        /// </summary>
        void Initialize(IItemContainer config);

        ///<summary>Report a log entry.</summary>
        void Report(ILogEntry logEntry);

        ///<summary>Report an error by timestamp, exception and message.</summary>
        void Report(DateTime timeStamp, LogLevel logLevel, string message, System.Exception exception, int skipFrames, params object[] parameters);

        ///<summary>Report an error by level and message.</summary>
        void Report (LogLevel level, string message);

        ///<summary>Report an error by level, message and parameters.</summary>
        void Report(LogLevel level, string message, params object[] parameters);

        ///<summary>Logs a trace message.</summary>
        void Trace (string message);

        ///<summary>Logs a trace message.</summary>
        void Trace (string message, params Object[] parameters);

        ///<summary>Logs a debug message.</summary>
        void Debug(string message);

        ///<summary>Logs a debug message.</summary>
        void Debug(string message, params Object[] parameters);

        ///<summary>Logs a performance log message.</summary>
        void Performance(string message);

        ///<summary>Logs a performance log message.</summary>
        void Performance (string message, params Object[] parameters);

        ///<summary>Logs an informational message.</summary>
        void Info(string message);

        ///<summary>Logs an informational message.</summary>
        void Info (string message, params Object[] parameters);

        ///<summary>Logs a warning message.</summary>
        void Warning(string message);

        ///<summary>Logs a warning message.</summary>
        void Warning(string message, params Object[] parameters);

        ///<summary>Logs a warning message.</summary>
        void Warning (System.Exception exception);

        ///<summary>Logs a warning message.</summary>
        void Warning (System.Exception exception, string message, params Object[] parameters);

        ///<summary>Logs an error message.</summary>
        void Error(string message);

        ///<summary>Logs an error message.</summary>
        void Error(string message, params Object[] parameters);

        ///<summary>Logs an error message.</summary>
        void Error(System.Exception exception);

        ///<summary>Logs an error message.</summary>
        void Error(System.Exception exception, string message, params Object[] parameters);

        ///<summary>Logs a critical error message.</summary>
        void Critical(string message);

        ///<summary>Logs a critical error message.</summary>
        void Critical(string message, params Object[] parameters);

        ///<summary>Logs a critical error message.</summary>
        void Critical(System.Exception exception);

        ///<summary>Logs a critical error message.</summary>
        void Critical(System.Exception exception, string message, params Object[] parameters);


        /// <summary>
        /// Raised once per accepted entry; listener exceptions are swallowed by the implementation.
        /// </summary>
        event LogUpdate LogUpdate;
    }

    public interface ILogListener
    {
        /// <summary>
        /// Receives entries from another log so they can be re-reported through this one.
        /// </summary>
        void Output(ILog log, ILogEntry logEntry);
    }

    public interface ILogEntry
    {
        LogLevel Level { get; set; }
        string ObjectName { get; set; }
        string MethodName { get; set; }
        string FileName { get; set; }
        string LineNumber { get; set; }
        string ColumnNumber { get; set; }
        string AssemblyName { get; set; }
        string ThreadId { get; set; }
        System.Exception Exception { get; set; }
    }

    /// <summary>
    /// Lifecycle contract for a hosted component: Initialize runs just before Start on every start.
    /// </summary>
    public interface IComponent
    {
        void Initialize();
        void Start();
        void Stop();        
    }

    /// <summary>
    /// Typed publish/subscribe hub; subscriptions may be for an event from any publisher or from
    /// one publisher id.
    /// </summary>
    public interface IEvents<TPublisher,TEvent, TValue>
    {
        void Subscribe(object subscriber, TEvent ev, EventsCallback<TPublisher, TEvent, TValue> callback);
        void Subscribe(object subscriber, TPublisher publisher, TEvent ev, EventsCallback<TPublisher, TEvent, TValue> callback);
        void Unsubscribe(object subscriber, TEvent ev, EventsCallback<TPublisher, TEvent, TValue> callback);
        void Unsubscribe(object subscriber, TPublisher publisher, TEvent ev, EventsCallback<TPublisher, TEvent, TValue> callback);
        void Publish(object publisher, TEvent ev, IItemContainer updates);
        void Publish(object publisher, TEvent ev, TValue value);
        void Publish(object publisher, TPublisher id, TEvent ev, TValue value);
        void Publish(object publisher, TEvent ev);
        void Publish(object publisher, TPublisher id, TEvent ev);
    }

    public interface IItemsValidator
    {
        bool Allow(IItemContainer config, string itemId, object value);
        bool Allow(IItemContainer config, IFileList files, string itemId, object value);
    }

    public interface IItem
    {
        string Id { get; }
        object Value { get; }
        IItemDescription Description { get; }
        bool InRecord { get; }
        DateTime TimeStamp { get; }

        void Set(string itemId, object value, bool includeRecordTimestamp);
        void Set(string itemId, object value, bool includeRecordTimestamp, DateTime timeStamp);
    }

    ///<sumary>Interface used to describe a Item.</summary>
    public interface IItemDescription
    {
        ///<sumary>Identifier of this item.</summary>
        string Id { get; }
        
        ///<sumary>Default value for this item.</summary>
        object DefaultValue { get; }

        ///<sumary>Description to describe this item.</summary>
        string Description { get; set; }

        ///<sumary>Pretty name to describe this item.</summary>
        string UserFriendlyName { get; set; }

        ///<sumary>Determines if this item will not be removed upon deleting the container and children.</summary>
        bool IsOptional { get; set; }

        ///<sumary>Determines if this item may not be altered.</summary>
        bool IsReadOnly { get; set; }

        ///<sumary>Hides or makes visible this item.</summary>
        bool IsHidden { get; set; }
    }

    ///<sumary>Interface used to extract configuration information.</summary>
    public interface IConfigurationInformation
    {
        ///<sumary>Path to saved configuration.</summary>
        string ConfigurationFilePath { get; } 

        ///<sumary>Name of the configuration.</summary>
        string ConfigurationName { get; }

        ///<sumary>Path to the schema file.</summary>
        string SchemaFilePath { get; }

        ///<sumary>Path to the license file.</summary>
        string LicenseFilePath { get; }

    }

    ///<sumary>Interface used to manage sets of configuration information.</summary>
    public interface IConfigurationSetManager
    {
        ///<sumary>Load a configuration given the path.</summary>
        IItemContainer Load(string configurationPath);

        ///<sumary>Save a configuration to the given path.</summary>
        void Save(IItemContainer config, string configurationPath);
    }

    ///<sumary>Interface used to provide access to a item container.</summary>
    public interface IItemContainer
    {
        ///<sumary>The identifier of the item container.</summary>
        string Id { get; }

        ///<sumary>The value of the item container.</summary>
        object Value { get; }

        ///<sumary>The base row of the item container.</summary>
        bool InRecord { get; }

        ///<sumary>Determines if this item container, and any subsequent items within this item container, have access controls applied.</summary>
        bool ACLEnabled { get; }

        ///<sumary>Parent of the item container.</summary>
        IItemContainer Parent { get; }

        ///<sumary>Items contained within the item container.</summary>
        IItemContainer[] Containers { get; }

        ///<sumary>Collection os subsequent items within the item container.</summary>
        IEnumerable<IItem> Items { get; }
        
        ///<sumary>The owning entity.</summary>
        IOwner Owner { get; }

        ///<sumary>Determines whether this item is associated with a object.</summary>
        bool IsOwned { get; }

        ///<sumary>The timestamp of the item container or record.</summary>
        DateTime TimeStamp { get; }

        ///<sumary>The events associated with the item container.</summary>
        IEvents<string, ItemEvent, Item> Events { get; }

        ///<sumary>Associates an object with the item container.</summary>
        void Claim(IOwner owner);

        ///<sumary>Disassociates an object from the item container.</summary>
        void Release(IOwner owner);

        ///<sumary>Gets the specified item.</summary>
        IItem GetItem(string itemId);

        ///<sumary>Gets the specified item container.</summary>
        IItemContainer GetContainer(string containerId);

        ///<sumary>Gets the specified item or if not present, sets it with the provided value.</summary>
        IItem GetOrSet(string itemId, object value);

        ///<sumary>Sets the item with the provided value.</summary>
        IItem Set(string itemId, object value);

        ///<sumary>Gets the specified item container or if not present, adds it with the provided value.</summary>
        IItemContainer GetOrAddContainer(string containerId);

        ///<sumary>Adds the specified item container.</summary>
        IItemContainer AddContainer(string containerId);

        ///<sumary>Merge the specified item and item container and all nested items container into this item container.</summary>
        void Merge(IItemContainer section);

        ///<sumary>Move the specified item container to the provided item container.</summary>
        void Move(IItemContainer containerToMove, IItemContainer destination);

        ///<sumary>Removes the specified item container.</summary>
        void Remove(IItemContainer container);
    }

    ///<sumary>Interface used to configure a item container.</summary>
    public interface IEntityContainer : IItemContainer
    {        
        ///<sumary>Supply the items container to be configured.</summary>
        new IItemsConfig ItemsContainer { set; }

        ///<sumary>Supply the nested item containers to be configured.</summary>
        new IContainersConfig ContainersContainer { set; }

        ///<sumary>Enable access control for this item container.</summary>
        new Config ACLEnab { set; }

        ///<sumary>Configure as a item.</summary>
        new Config AsItem { set; }

        ///<sumary>Configure as a row.</summary>
        new Config AsRow { set; }

        ///<sumary>Configure as a optional item container.</summary>
        new Config DeleteItemSet { set; }

        ///<sumary>Configure as a read only item container.</summary>
        new Config LockItemSet { set; }

        ///<sumary>Configure as a hidden item container.</summary>
        new Config HideItemSet { set; }
    }

    ///<sumary>Provides access to configuration information.</summary>
    public interface IConfiguration : IItemContainer
    {
        ///<sumary>OBSOLETE. THIS WILL BE REMOVED</summary>
        SignatureStatus HasValidSignature(string filePath, out string thumbPrint);

        ///<sumary>Load a configuration.</summary>
        void Load(IConfigurationSetManager configurationSetManager, IConfigurationInformation info);

        ///<sumary>Save a configuration.</summary>
        void Save(IConfigurationSetManager configurationSetManager, IConfigurationInformation info);

        ///<summary>Configure with the items container content.</summary>
        void Configure(IItemsConfig configuration);

        ///<summary>Configure with the containers container content.</summary>
        void Configure(IContainersConfig configuration);

        ///<summary>Configure with the content of the supplied file name.</summary>
        void Configure(string configFileName);
    }

    ///<sumary>Provides access to component information.</summary>
    public interface IComponents
    {
        ///<summary>Gets the collection of runtime information about each component.</summary>
        IEnumerable<IComponentInfo> Items { get; }

        ///<summary>Gets the events for component lifecycle.</summary>
        IEvents<Type, ComponentEvent, IComponentInfo> Events { get; }

        ///<summary>Gets the run-time information for a type.</summary>
        bool TryGetValue(Type type, out IComponentInfo componentInfo);

        ///<summary>Gets the run-time information for a type.</summary>
        bool TryGetValue(string typeName, out IComponentInfo componentInfo);

        ///<sumary>Gets the run-time information for a component instance.</summary>
        bool TryGetValue(IComponent component, out IComponentInfo componentInfo);
    }

    ///<sumary>Provides access to component information.</summary>
    public interface IComponentInfo
    {
        ///<summary>Gets the path of the assembly that holds the component.</summary>
        string AssemblyPath { get; }

        ///<summary>Gets the owner id for each item container.</summary>
        Type Owner { get; }

        ///<summary>Gets the management port of the component.</summary>
        int ManagementPort { get; }
    }

    ///<sumary>Provides access to events the events.</summary>
    public enum ItemEvent
    {
        /// <summary>
        /// Starts at one, so the default value of the enum is not a defined event.
        /// </summary>
        Set = 1
    }

    ///<sumary>Provides access to events the events.</summary>
    public enum ComponentEvent
    {
        /// <summary>
        /// Started and Stopped are published for the whole set of components; Started2 and Stopped2
        /// are published per component.
        /// </summary>
        Started,
        Stopped,
        Loaded,
        Unloaded,
        Created,
        Deleted,
        /// <summary>
        /// Starting, Started2, Stopping and Stopped2 carry the component info of a single
        /// component.
        /// </summary>
        Starting,
        Started2,
        Stopping,
        Stopped2,
        ManagementPortChanged
    }

    ///<sumary>Provides access to log levels.</summary>
    public enum LogLevel
    {
        /// <summary>
        /// Ordered by severity; IsEnabled compares numerically, so new levels must keep this order.
        /// </summary>
        Trace,
        Debug,
        Performance,
        Info,
        Warning,
        Error,
        Critical,
        /// <summary>
        /// Negative so it sorts below Trace; IsEnabled checks it explicitly to turn all output off.
        /// </summary>
        Quiet = -1
    }

    ///<sumary>Signature status.</summary>
    public enum SignatureStatus
    {
        /// <summary>
        /// Minus one keeps the absence of a signature apart from Good at zero.
        /// </summary>
        NotPresent = -1,
        Good = 0,
        InvalidChain,
        BadSignature,
        NotTrusted,
        PublicKeyMismatch
    }

    ///<sumary>Provides information on the component starttup options.</summary>
    public enum StartupType
    {
        /// <summary>
        /// Manual components are skipped on a general Start; AutomaticDelayed is still started by
        /// it.
        /// </summary>
        Manual,
        Automatic,
        Disabled,
        AutomaticDelayed
    }

    ///<sumary>For specifying a delegate to log operations.</summary>
    public delegate void LogUpdate(ILog log, ILogEntry logEntry);

    ///<sumary>For specifying a delegate to referenced items that are deleted.</summary>
    public delegate void DeletedCallback(object subscriber, IItem item);

    ///<sumary>For specifying a delegate to subscribe events.</summary>
    public delegate bool EventsCallback<TPublisher, TEvent, TValue> (object subscriber, TPublisher publisher, TEvent ev, TValue value);
}
