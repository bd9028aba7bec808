/*
 * Keeps one running component per child container of a configuration node, creating each through
 * the owning multi-instance component and keying it by the container's Id. Start adds an instance
 * for every child container, subscribes to changes of the node, and on its first call starts them
 * all. Later additions and removals follow the config events through Config_OnChange. Stop
 * unsubscribes and stops every instance but keeps its config node, while RemoveInstance also
 * clears each instance's status node. The m_Started flag decides whether AddInstance starts a new
 * instance at once or leaves that to Start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Jalvaro
{
    public class ComponentsMulti
    {
        /// <summary>
        /// Instances keyed by config container Id; an instance is kept only if it started, or if it
        /// was added while the collection was not yet started.
        /// </summary>
        private ConcurrentDictionary<string, IComponent> m_Components;
        private IMultiInstanceComponent m_Owner;
        private ItemContainer m_ConfigRoot;
        private ItemContainer m_StatusRoot;
        private bool m_Started;

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public Object this[string name]
        {
            get
            {
                m_Components.TryGetValue(name, out IComponent value);
                return value;
            }
        }

        public ComponentsMulti(IMultiInstanceComponent owner, ItemContainer config, ItemContainer status)
        {
            m_Components = new ConcurrentDictionary<string, IComponent>();
            m_Owner = owner;

            m_ConfigRoot = config;
            m_StatusRoot = status;
        }

        public void Start()
        {
            // On the first Start, m_Started is still false, so these instances are added unstarted
            // and then started by the loop below.
            foreach (Item item in m_ConfigRoot.Items)
            {
                if (item is ItemContainer container)
                {
                    AddInstance(container);
                }
                else
                {
                    Log.Instance.Error("Node '{0}|{1}' expected to be a container - ignoring node", m_ConfigRoot.Id, item.Id);
                }

            }

            // Subscribes on each Start call; the matching Unsubscribe is in Stop.
            m_ConfigRoot.Events.Subscribe(this, m_ConfigRoot.Id, Config_OnChange);

            // Start all instances
            if (m_Started == false)
            {
                // Set before the loop so StartInstance actually calls Start. When Start runs again
                // while already started, the loop is skipped and AddInstance above has already
                // started each new instance.
                m_Started = true;

                // An instance that fails to start is logged and removed from the dictionary, as
                // AddInstance leaves out one that fails later.
                foreach (var item in m_Components)
                {
                    if (StartInstance(item.Key, item.Value) == false)
                    {
                        m_Components.TryRemove(item.Key, out IComponent failed);
                    }
                }
            }
        }

        public void Stop()
        {
            m_Started = false;

            // Unsubscribing first means no config change during shutdown can add or remove
            // instances while they are being stopped.
            m_ConfigRoot.Events.Unsubscribe(this, m_ConfigRoot.Id, Config_OnChange);

            // The instances stop but their config nodes stay, so the next Start runs them again.
            foreach (String id in new List<String>(m_Components.Keys))
            {
                // The status node of each instance is still removed.
                RemoveInstance(id, false);
            }
        }

        // ReSharper restore MemberCanMakePrivate.Local

        private bool Config_OnChange(object publisher, string id, ItemEvent itemEvent, Item eventData)
        {
            // Only events on direct children of the root are handled; changes deeper inside an
            // instance's container are ignored, and the handler always returns true.
            if (eventData.Parent == m_ConfigRoot)
            {
                // When the root has no children left, every instance is removed, whatever the
                // event was.
                if (m_ConfigRoot.Items.Count == 0)
                {
                    List<string> instances = new List<String>(m_Components.Keys);
                    foreach (String item in instances)
                    {
                        RemoveInstance(item);
                    }
                }
                else
                {
                    switch (itemEvent)
                    {
                        case ItemEvent.Added:
                            {
                                Log.Instance.Info("Application '{0}' added instance - creating instance", eventData.Id);
                                if (eventData is ItemContainer container)
                                {
                                    AddInstance(container);
                                }
                                else
                                {
                                    Log.Instance.Error("Node '{0}|{1}' expected to be a container - ignoring node", m_ConfigRoot.Id, eventData.Id);
                                }
                            }
                            break;
                        case ItemEvent.Removed:
                            {
                                Log.Instance.Info("Application '{0}' removed instance", eventData.Id);
                                RemoveInstance(eventData.Id);
                            }
                            break;
                    }
                }
            }

            return true;
        }

        // ReSharper disable MemberCanMakePrivate.Local
        private bool StartInstance(string id, IComponent instance)
        {
            bool result = false;
            try
            {
                // While not started, this reports success without starting the instance, so
                // AddInstance can store it for the later Start loop.
                if (m_Started == true)
                {
                    instance.Start();
                }
                result = true;
            }
            catch (Exception ex)
            {
                Log.Instance.Critical(ex, "{0} instance '{1}' threw exception upon starting - removing pod", m_ConfigRoot.Id, id);
            }
            return result;
        }

        private void AddInstance(string id, IComponent instance)
        {
            // An Id already present is ignored; the instance just created for it by m_Owner.Add is
            // neither stored nor stopped.
            if (m_Components.TryGetValue(id, out IComponent exist) == false)
            {
                bool succeeded = true;
                // When already started, the instance must start before it is stored, and one that
                // fails to start is left out.
                if (m_Started == true)
                {
                    succeeded = StartInstance(id, instance);
                }
                if (succeeded)
                {
                    m_Components.TryAdd(id, instance);
                }
            }
        }

        private void AddInstance(ItemContainer component)
        {
            // A child with Id "pod" is skipped and gets no instance.
            if ("pod" != component.Id)
            {
                // A container not yet under the root is attached first, and the item returned by
                // Attach is used from then on.
                if (m_ConfigRoot.HasId(component.Id) == false)
                {
                    component = (ItemContainer)m_ConfigRoot.Attach(component, Permissions.All);
                }

                AddInstance(component.Id, m_Owner.Add(component));
            }
        }

        private void RemoveInstance(string id, bool removeConfiguration = true)
        {
            try
            {
                if (m_Components.TryRemove(id, out IComponent instance))
                {
                    // The owner is told first; the last argument is true when this runs after Stop
                    // has cleared m_Started.
                    m_Owner.Remove(id, instance, m_Started == false);
                    if (instance is IDisposable instanceDispose)
                    {
                        // Stop runs before Dispose; an exception from either is logged, and the
                        // config and status cleanup below still runs.
                        instance.Stop();
                        instanceDispose.Dispose();
                    }
                    else
                    {
                        instance.Stop();
                    }
                }
            }
            catch (Exception)
            {
                Log.Instance.Error("{0} has not been stopped, id: '{1}'", m_ConfigRoot.Id, id);
            }

            // Config node removal is outside the try block, so it runs even when the Id was not in
            // the dictionary or the instance failed to stop.
            Item configNode = m_ConfigRoot.GetItem(id);
            if (configNode != null && removeConfiguration)
            {
                m_ConfigRoot.Remove(configNode);
            }

            configNode = m_StatusRoot.GetItem(id);
            if (configNode != null)
            {
                m_StatusRoot.Remove(configNode);
            }
        }

        // ReSharper restore MemberCanMakePrivate.Local
    }
}
