using System.Collections.Concurrent;
namespace Jalvaro.Storage
{
    using Jalvaro.Collections;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;




    /// <summary>
    /// Keeps one Monitor per container Id and writes every store registered for it after the
    /// container raises a Change event.
    /// </summary>
    public static class ConfigMonitor
    {
        /// <summary>
        /// Groups all stores of one container with its read-only flag.
        /// </summary>
        private class Monitor
        {
            public bool Readonly;
            public ConcurrentList<ItemStore> ItemStores;

            private ItemContainer container;
            public ItemContainer Container
            {
                get { return container; }
                set { container = value; }
            }

            public Monitor()
                : base()
            {
                ItemStores = new ConcurrentList<ItemStore>();
            }
        }

        /// <summary>
        /// Keyed by ItemContainer.Id, so containers that share an Id share one Monitor.
        /// </summary>
        static ConcurrentDictionary<string, Monitor> observedContainers;


        /// <summary>
        /// Initializes the <see cref="ConfigMonitor"/> class.
        /// </summary>
        static ConfigMonitor()
        {
            observedContainers = new ConcurrentDictionary<string, Monitor>();
        }


        /// <summary>
        /// Prevents changes from being written from <see cref="ItemContainer"/>s with the given <paramref name="configId"/>.
        /// </summary>
        /// <param name="configId">
        /// The Id to set as readonly.
        /// </param>
        /// <param name="readOnly">
        /// If <paramref name="readOnly"/> is set to <c>true</c> the <paramref name="configId"/> is not written.
        /// </param>
        public static void SetReadOnly(string configId, bool readOnly)
        {
            Monitor monitor = null;

            // Only affects containers already added. An unknown configId is ignored, so calling
            // this before Add has no effect.
            if (observedContainers.TryGetValue(configId, out monitor))
            {
                monitor.Readonly = readOnly;
            }
        }


        #region Add
        /// <summary>
        /// Starts watching over the <paramref name="config"/> and adds one
        /// <see cref="ItemFileStore"/> corresponding to the calling assembly.
        /// </summary>
        /// <param name="config">
        /// The <see cref="ItemContainer"/> to watch changes for.
        /// </param>
        /// <returns>
        /// The read data from the file store.
        /// </returns>
        public static ItemStore Add(ItemContainer config)
        {
            // Because it's always the direct caller
            System.Diagnostics.StackFrame frame = new System.Diagnostics.StackFrame(1, true);
            // The file name is the caller assembly's file name followed by Id.Config, placed in
            // Process.WorkingFolder.
            string assemblyName = Path.GetFileName(frame.GetMethod().Module.Assembly.Location);
            string fileName = assemblyName + Id.Config;
            string file = Path.Combine(Process.WorkingFolder, fileName);

            return Add(config, file);
        }

        /// <summary>
        /// Starts watching over the <paramref name="config"/> and adds one
        /// <see cref="ItemFileStore"/> at the given <paramref name="path"/>.
        /// </summary>
        /// <param name="config">
        /// The <see cref="ItemContainer"/> to watch changes for.
        /// </param>
        /// <param name="path">
        /// The path to store the <see cref="ItemContainer"/> <paramref name="config"/> into.
        /// </param>
        /// <param name="initialRead">
        /// Whether to read from the <see cref="ItemContainer"/> <paramref name="config"/> at once.
        /// </param>
        /// <returns>
        /// The read data from the file store.
        /// </returns>
        public static ItemStore Add(ItemContainer config, string path, bool initialRead = true)
        {
            ItemStore itemStore = new ItemFileStore(path, config);
            Add(itemStore, initialRead);

            return itemStore;
        }

        /// <summary>
        /// Starts watching over the <paramref name="config"/> and adds one
        /// <see cref="ItemStore"/> <paramref name="itemStore"/>
        /// </summary>
        /// <param name="itemStore">
        /// The <see cref="ItemStore"/> to watch changes for.
        /// </param>
        /// <param name="initialRead">
        /// Whether to read from the <see cref="ItemContainer"/> <see cref="ItemStore.Container"/> at once.
        /// </param>
        /// <returns>
        /// The read data from the file store.
        /// </returns>
        public static ItemStore Add(ItemStore itemStore, bool initialRead = true)
        {
            // Reading happens before the handlers below are subscribed, so events raised by this
            // read do not trigger writes through them.
            if (initialRead)
            {
                itemStore.Read();
            }

            Monitor monitor = new Monitor();
            monitor.Container = itemStore.Container;
            // If a store for this Id is already registered, the existing Monitor is kept and the
            // new one is discarded. Container then stays the first store's container.
            monitor = observedContainers.GetOrAdd(itemStore.Container.Id, monitor);

            if (monitor.ItemStores.Add(itemStore))
            {
                // Subscribes once for every store that Add accepts. Remove unsubscribes only when
                // the last store for the container goes.
                itemStore.Container.Events.Subscribe(null, OnModifyItem);
                itemStore.Container.Events.Subscribe(null, itemStore.Container.Id, ItemEvent.Change, OnCompletedUpdatingConfig);
            }

            return itemStore;
        }


        #endregion

        #region Remove
        /// <summary>
        /// Removes <paramref name="itemStore"/> from monitoring changes.
        /// </summary>
        /// <param name="itemStore">
        /// The item store to remove.
        /// </param>
        public static void Remove(ItemStore itemStore)
        {
            try
            {
                if (itemStore != null)
                {
                    Monitor monitor = null;

                    // Stores whose container Id is not registered are ignored.
                    if (observedContainers.TryGetValue(itemStore.Container.Id, out monitor))
                    {
                        if (monitor.ItemStores.Remove(itemStore))
                        {
                            IDisposable d = itemStore as IDisposable;
                            if (d != null)
                            {
                                // Dispose errors are ignored so the store still leaves the
                                // monitor.
                                try
                                {
                                    d.Dispose();
                                }
                                catch (System.Exception) { }
                            }

                            /* If the monitor for the container doesn't hold any more item stores, take it out of the list. */
                            if (monitor.ItemStores.Count == 0)
                            {
                                // Only unsubscribes once no stores remain, so the remaining stores
                                // keep receiving writes.
                                itemStore.Container.Events.Unsubscribe(null, OnModifyItem);
                                monitor.Container.Events.Unsubscribe(null, monitor.Container.Id, ItemEvent.Change, OnCompletedUpdatingConfig);

                                if (observedContainers.TryRemove(monitor.Container.Id, out monitor))
                                {
                                    try
                                    {
                                        monitor.ItemStores.Dispose();
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged and never rethrown to the caller.
                Log.Instance.Critical(e);
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// <see cref="EventsCallback{TUserData,TEventType,TContext}"/> method to invoke when some item in a <see cref="ItemContainer"/> changes.
        /// </summary>
        /// <param name="userData">
        /// The user object as added when subscribing.
        /// </param>
        /// <param name="id">
        /// The id of the subscribed container.
        /// </param>
        /// <param name="itemEventType">
        /// The event type of the change.
        /// </param>
        /// <param name="source">
        /// The source <see cref="Item"/> that triggered this event.
        /// </param>
        /// <returns>
        /// <c>true</c> if this callback may be called again.
        /// <c>false</c> otherwise.
        /// </returns>
        /// <remarks>
        /// This callback should not throw any exceptions.
        /// </remarks>
        private static bool OnModifyItem(object userData, string id, ItemEvent itemEventType, Item source)
        {
            switch (itemEventType)
            {
                case ItemEvent.Add:
                    // Containers and encrypted items log an empty value so plain text never
                    // reaches the log.
                    Log.Instance.Info("Added value '{1}' to key '{0}'", source.Path, (source is ItemContainer || source.IsEncryptedRecursive()) ? "" : source.Value);
                    break;

                case ItemEvent.Remove:
                    if (!(source is ItemContainer))
                    {
                        /* Log differently with in/decrypted values */
                        if (source.IsEncryptedRecursive())
                        {
                            // Encrypted items log only their path.
                            Log.Instance.Info("Removed key '{0}'", source.Path);
                        }
                        else
                        {
                            Log.Instance.Debug("Removed key '{0}' with value '{1}'", source.Path, source.Value);
                        }
                    }
                    break;

                case ItemEvent.Write:
                    /* Log trivial message with the key being modified. */
                    Log.Instance.Debug("Modified key '{0}'", source.Path);
                    break;
            }

            // Always true, so the subscription is kept.
            return true;
        }

        /// <summary>
        /// <see cref="EventsCallback{TUserData,TEventType,TContext}"/> method to invoke when all items of a <see cref="ItemContainer"/> have changed.
        /// </summary>
        /// <param name="userData">
        /// The user object as added when subscribing.
        /// </param>
        /// <param name="id">
        /// The id of the subscribed container.
        /// </param>
        /// <param name="itemEventType">
        /// The event type of the change.
        /// </param>
        /// <param name="source">
        /// The source <see cref="Item"/> that triggered this event.
        /// </param>
        /// <returns>
        /// <c>true</c> if this callback may be called again.
        /// <c>false</c> otherwise.
        /// </returns>
        /// <remarks>
        /// This callback should not throw any exceptions.
        /// </remarks>
        private static bool OnCompletedUpdatingConfig(object userData, string id, ItemEvent itemEventType, Item source)
        {
            Monitor monitor = null;

            // A read-only or unknown container is not written.
            if (observedContainers.TryGetValue(id, out monitor) && !monitor.Readonly)
            {
                // A copy, so stores added or removed during the writes do not disturb the
                // iteration.
                List<ItemStore> stores = monitor.ItemStores.CopyList();

                foreach (ItemStore store in stores)
                {
                    // One failing store is logged and does not stop writes to the others.
                    try
                    {
                        store.Write();
                    }
                    catch (System.Exception e)
                    {
                        Log.Instance.Error(e);
                    }
                }
            }

            return true;
        }
        #endregion
    }
}
