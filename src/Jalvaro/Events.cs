namespace Jalvaro
{
    #region Using Directives

    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using Collections;
    #endregion

    /// <summary>
    ///     Event system supporting global, context, topic and context, topic subscriptions.
    /// </summary>
    /// <typeparam name="Context">Type to use for Context parameter</typeparam>
    /// <typeparam name="Topic">Type to use for Topic parameter</typeparam>
    /// <typeparam name="Data">Type of data in Publish calls</typeparam>
    public class Events<Context, Topic, Data> : IEvents<Context, Topic, Data>
    {
        /// <summary>
        ///     Defines the various listener types.
        /// </summary>
        protected enum EventListenerType
        {
            /// <summary>
            ///     Global listener type.
            /// </summary>
            Global,

            /// <summary>
            ///     Context listener type.
            /// </summary>
            Context,

            /// <summary>
            ///     Topic listener type.
            /// </summary>
            Topic,

            /// <summary>
            ///     Context-Topic listener type.
            /// </summary>
            ContextTopic
        }

        /// <summary>
        ///     Defines the EventsFilter used for Publish calls.
        /// </summary>
        protected class EventsFilter
        {
            /// <summary>
            ///     Gets the event type.
            /// </summary>
            public EventListenerType Type { get; private set; } = EventListenerType.Global;

            /// <summary>
            ///     Gets the context.
            /// </summary>
            public object Context { get; private set; } = null;

            /// <summary>
            ///     Gets the topic.
            /// </summary>
            public object Topic { get; private set; } = null;

            /// <summary>
            ///     Constructs a new instance of the EventFilter class.
            /// </summary>
            public EventsFilter(EventListenerType eventListenerType, object context, object topic)
            {
                // These setters are private, so a filter cannot change after construction. That
                // keeps a stored key from ever changing while it sits in the dictionary.
                Type = eventListenerType;
                Context = context;
                Topic = topic;
            }
        }

        /// <summary>
        ///     Keeps all the subscribed callbacks with EventFilter.
        /// </summary>
        private readonly ConcurrentDictionary<EventsFilter, EventsCallback<Context, Topic, Data>> eventsFilter = new ConcurrentDictionary<EventsFilter, EventsCallback<Context, Topic, Data>>();

        /// <summary>
        ///     Synchornization object.
        /// </summary>
        private readonly object @lock = new object();

        // fast assemblies
        private static readonly Assembly builtinKnownAssembly = typeof(string).Assembly;
        /// <summary>
        /// Frames from this assembly or the core library are skipped when naming a caller.
        /// </summary>
        private static readonly Assembly debugKnownAssembly = typeof(System.Diagnostics.Debug).Assembly;

        /// <summary>
        ///     Global subscriptions.
        /// </summary>
        private ConcurrentList<GlobalSubscriptionCallback<Context, Topic, Data>> _globalSubscribes = new ConcurrentList<GlobalSubscriptionCallback<Context, Topic, Data>>();

        /// <summary>
        ///     Global unsubscriptions.
        /// </summary>
        private ConcurrentList<GlobalSubscriptionCallback<Context, Topic, Data>> _globalUnsubscribes = new ConcurrentList<GlobalSubscriptionCallback<Context, Topic, Data>>();

        /// <summary>
        ///     Context subscriptions.
        /// </summary>
        private ConcurrentList<ContextSubscriptionCallback<Context, Topic, Data>> _contextSubscribes = new ConcurrentList<ContextSubscriptionCallback<Context, Topic, Data>>();

        /// <summary>
        ///     Context Unsubscribes.
        /// </summary>
        private ConcurrentList<ContextSubscriptionCallback<Context, Topic, Data>> _contextUnsubscribes = new ConcurrentList<ContextSubscriptionCallback<Context, Topic, Data>>();

        /// <summary>
        ///     Topic subscriptions
        /// </summary>
        private ConcurrentList<TopicSubscriptionCallback<Context, Topic, Data>> _topicSubscribes = new ConcurrentList<TopicSubscriptionCallback<Context, Topic, Data>>();

        /// <summary>
        ///     Topic unsubscriptions
        /// </summary>
        private ConcurrentList<TopicSubscriptionCallback<Context, Topic, Data>> _topicUnsubscribes = new ConcurrentList<TopicSubscriptionCallback<Context, Topic, Data>>();

        /// <summary>
        ///     Builds a readable caller name for a callback. While the method found belongs to the framework assemblies
        ///     or is a generated method, it walks further up the stack.
        /// </summary>
        /// <param name="callback">The callback to describe</param>
        /// <returns>Returns the declaring type name and method name, or an empty string on failure</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private string GetCaller(EventsCallback<Context, Topic, Data> callback)
        {
            // On any failure the result stays as far as it got. That is empty if even the
            // declaring type could not be read, or the type name without a method if the stack
            // walk failed.
            string caller = string.Empty;

            try
            {
                MethodInfo mi = callback.GetMethodInfo();
                // DeclaringType can be null for a dynamic method. The outer catch then returns the
                // empty string.
                caller = mi.DeclaringType.Name;

                string callbackName = mi.Name;
                string methodName = callbackName;

                Assembly assembly = mi.Module.Assembly;
                StackFrame sf = null;

                // Counting starts past this method and its caller. Each loop turn moves one frame
                // further up the stack.
                int frameIndex = 2;

                try
                {
                    // The loop climbs while the method belongs to the core library or the
                    // diagnostics assembly, or while its name is GetMethodInfo or starts with
                    // <.ctor>b__. It stops at the first frame outside these.
                    while (builtinKnownAssembly == assembly || debugKnownAssembly == assembly || ("GetMethodInfo" == methodName || methodName.StartsWith("<.ctor>b__")))
                    {
                        // Asking for a frame beyond the top of the stack makes GetMethod return
                        // null, so the next line throws. That exception lands in the catch below
                        // instead of looping forever.
                        sf = new StackFrame(++frameIndex, true);
                        assembly = sf.GetMethod().Module.Assembly;
                        methodName = sf.GetMethod().Name;
                    }
                }
                catch
                {
                    // If the walk fails, the name falls back to the callback's own method name.
                    methodName = callbackName;
                }

                caller += "." + methodName;
            }
            catch { }

            return caller;
        }

        /// <summary>
        ///     Helper method for adding a subscription.
        /// </summary>
        /// <param name="eventListenerType">Listener type</param>
        /// <param name="context">Context</param>
        /// <param name="topic">Topic</param>
        /// <param name="callback">Callback</param>
        private void AddSubscription(EventListenerType eventListenerType, object context, object topic, EventsCallback<Context, Topic, Data> callback)
        {
            // The lock keeps the scan and the add as one step against other Add or Remove calls.
            // Without it, two threads could both miss the scan and add the same subscription
            // twice. Publish, ClearAll, ClearContext and Clear do not take this lock.
            lock (@lock)
            {
                // Search to see if the callback is already subscribed with the same listener type, context and topic;
                // in that case nothing is added.

                foreach (var filter in eventsFilter)
                {
                    // A match needs the same delegate, the same listener type, and equal context
                    // and topic. The static Equals treats two nulls as equal. So Subscribe(s, cb)
                    // called twice adds only one Global entry, while the same callback under
                    // another topic gets a second entry.
                    if (callback == filter.Value && eventListenerType == filter.Key.Type && 
                        Equals(context, filter.Key.Context) && Equals(topic, filter.Key.Topic))
                    {
                        return; // already subscribed
                    }
                }

                // EventsFilter does not override Equals or GetHashCode, so keys compare by
                // reference. Every new filter is a distinct key and this TryAdd always succeeds.
                // Duplicate prevention rests only on the scan above, not on the dictionary.
                var added = eventsFilter.TryAdd(new EventsFilter(eventListenerType, context, topic), callback);

                if (added)
                {
                    // track events (in debug only)

                    if (Log.Instance.IsEnabled(LogLevel.Debug))
                    {
                        // This is formatted only when debug logging is enabled, so the stack walk
                        // costs nothing otherwise.
                        var s = string.Format("Subscribe-{0}-{1}", GetCaller(callback), typeof(Topic).Name, eventListenerType);

                        // A null topic, as used for Global and Context subscriptions, adds no
                        // suffix.
                        if (null != topic)
                        {
                            s += string.Format("-{0}", topic);
                        }

                        Log.Instance.Debug(s);
                    }
                }
            }
        }

        /// <summary>
        ///     Helper method for removing a subscription.
        /// </summary>
        /// <param name="eventListenerType">Listener type</param>
        /// <param name="context">Context</param>
        /// <param name="topic">Topic</param>
        /// <param name="callback">Callback</param>
        private void RemoveSubscription(EventListenerType eventListenerType, object context, object topic, EventsCallback<Context, Topic, Data> callback)
        {
            lock (@lock)
            {
                foreach (var filter in eventsFilter)
                {
                    if (callback == filter.Value && eventListenerType == filter.Key.Type &&
                        Equals(context, filter.Key.Context) && Equals(topic, filter.Key.Topic))
                    {
                        // TryRemove writes the removed value back into callback, and that value is
                        // the one passed to GetCaller below. The loop stops after the first match,
                        // because the add path keeps at most one entry per type, context, topic
                        // and callback. When debug logging is off, the entry is removed and the
                        // method leaves without building the message.
                        if (!eventsFilter.TryRemove(filter.Key, out callback) || !Log.Instance.IsEnabled(LogLevel.Debug))
                        {
                            break;
                        }

                        var s = string.Format("Remove Subscription from:{0}, for:{1}, for type:{2}", GetCaller(callback), typeof(Topic).Name, eventListenerType);

                        if (null != topic)
                        {
                            s += string.Format("-{0}", topic);
                        }

                        Log.Instance.Debug(s);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Helper method for notifying subscription handlers.
        /// </summary>
        /// <param name="callbacks">The subscription handlers to notify</param>
        /// <param name="parameters">The arguments passed to each handler</param>
        /// <typeparam name="T">Type of the subscription handlers</typeparam>
        protected void NotifySubscriptionListeners<T>(List<T> callbacks, params object[] parameters)
        {
            // A null list is skipped. Each handler runs in its own try block, so one throwing
            // handler is logged and the rest are still called.
            if (null != callbacks)
            {
                // Each handler gets the parameters as its own arguments, not as one array.
                foreach (T callback in callbacks)
                {
                    try
                    {
                        ((Delegate)(object)callback).DynamicInvoke(parameters);
                    }
                    catch (Exception e)
                    {
                        Log.Instance.Error(e);
                    }
                }
            }
        }

        /// <summary>
        ///     Global Subscribes Event.
        /// </summary>
        public event GlobalSubscriptionCallback<Context, Topic, Data> GlobalSubscribes
        {
            add
            {
                _globalSubscribes.Add(value);
            }

            remove
            {
                _globalSubscribes.Remove(value);
            }
        }

        /// <summary>
        ///     Global Unsubscribes Event.
        /// </summary>
        public event GlobalSubscriptionCallback<Context, Topic, Data> GlobalUnsubscribes
        {
            add
            {
                _globalUnsubscribes.Add(value);
            }

            remove
            {
                _globalUnsubscribes.Remove(value);
            }
        }

        /// <summary>
        ///     Context Subscribes Event.
        /// </summary>
        public event ContextSubscriptionCallback<Context, Topic, Data> ContextSubscribes
        {
            add
            {
                _contextSubscribes.Add(value);
            }

            remove
            {
                _contextSubscribes.Remove(value);
            }
        }

        /// <summary>
        ///     Context Unsubscribes Event.
        /// </summary>
        public event ContextSubscriptionCallback<Context, Topic, Data> ContextUnsubscribes
        {
            add
            {
                _contextUnsubscribes.Add(value);
            }

            remove
            {
                _contextUnsubscribes.Remove(value);
            }
        }

        /// <summary>
        ///     Topic Subscribes Event.
        /// </summary>
        public event TopicSubscriptionCallback<Context, Topic, Data> TopicSubscribes
        {
            add
            {
                _topicSubscribes.Add(value);
            }

            remove
            {
                _topicSubscribes.Remove(value);
            }
        }

        /// <summary>
        ///     Topic Unsubscribes Event.
        /// </summary>
        public event TopicSubscriptionCallback<Context, Topic, Data> TopicUnsubscribes
        {
            add
            {
                _topicUnsubscribes.Add(value);
            }

            remove
            {
                _topicUnsubscribes.Remove(value);
            }
        }

        /// <summary>
        ///     Subscribes to global notifications.
        /// </summary>
        /// <param name="subscriber">The subscriber to subscribe</param>
        /// <param name="callback">The callback to invoke</param>
        public void Subscribe(object subscriber, EventsCallback<Context, Topic, Data> callback)
        {
            // A Global filter stores null context and topic, so duplicate checks and removal must
            // also use nulls.
            AddSubscription(EventListenerType.Global, null, null, callback);

            // The list is copied so that handlers may subscribe or unsubscribe watchers while
            // being notified without disturbing this loop. Watchers are told after the add,
            // including when the add was skipped as a duplicate.
            NotifySubscriptionListeners(_globalSubscribes.CopyList(), subscriber, callback);
        }

        /// <summary>
        ///     Unsubscribes from global notifications.
        /// </summary>
        /// <param name="subscriber">The subscriber to unsubscribe</param>
        /// <param name="callback">The callback to unsubscribe</param>
        public void Unsubscribe(object subscriber, EventsCallback<Context, Topic, Data> callback)
        {
            RemoveSubscription(EventListenerType.Global, null, null, callback);

            // Watchers are notified even when no matching subscription existed to remove.
            NotifySubscriptionListeners(_globalUnsubscribes.CopyList(), subscriber, callback);
        }

        /// <summary>
        ///     Subscribes to context notifications.
        /// </summary>
        /// <param name="subscriber">The subscriber to subscribe</param>
        /// <param name="context">The context to subscribe to</param>
        /// <param name="callback">The callback to invoke</param>
        public void Subscribe(object subscriber, Context context, EventsCallback<Context, Topic, Data> callback)
        {
            AddSubscription(EventListenerType.Context, context, null, callback);

            NotifySubscriptionListeners(_contextSubscribes.CopyList(), subscriber, context, callback);
        }

        /// <summary>
        ///     Unsubscribes from context notifications.
        /// </summary>
        /// <param name="subscriber">The subscriber to unsubscribe</param>
        /// <param name="context">The context to unsubscribe from</param>
        /// <param name="callback">The callback to unsubscribe</param>
        public void Unsubscribe(object subscriber, Context context, EventsCallback<Context, Topic, Data> callback)
        {
            RemoveSubscription(EventListenerType.Context, context, null, callback);

            NotifySubscriptionListeners(_contextUnsubscribes.CopyList(), subscriber, context, callback);
        }

        /// <summary>
        ///     Subscribes to topic notifications.
        /// </summary>
        /// <param name="subscriber">The subscriber to subscribe</param>
        /// <param name="topic">The topic to subscribe to</param>
        /// <param name="callback">The callback to invoke</param>
        public void Subscribe(object subscriber, Topic topic, EventsCallback<Context, Topic, Data> callback)
        {
            AddSubscription(EventListenerType.Topic, null, topic, callback);

            // Null takes the context slot so that Topic watchers always receive subscriber,
            // context, topic and callback in the same positions.
            NotifySubscriptionListeners(_topicSubscribes.CopyList(), subscriber, null, topic, callback);
        }

        /// <summary>
        ///     Unsubscribes from topic notifications.
        /// </summary>
        /// <param name="subscriber">The subscriber to unsubscribe</param>
        /// <param name="topic">The topic to unsubscribe from</param>
        /// <param name="callback">The callback to unsubscribe</param>
        public void Unsubscribe(object subscriber, Topic topic, EventsCallback<Context, Topic, Data> callback)
        {
            RemoveSubscription(EventListenerType.Topic, null, topic, callback);

            NotifySubscriptionListeners(_topicUnsubscribes.CopyList(), subscriber, null, topic, callback);
        }

        /// <summary>
        ///     Subscribes to context, topic notifications.
        /// </summary>
        /// <param name="subscriber">The subscriber to subscribe</param>
        /// <param name="context">The context to subscribe to</param>
        /// <param name="topic">The topic to subscribe to</param>
        /// <param name="callback">The callback to invoke</param>
        public void Subscribe(object subscriber, Context context, Topic topic, EventsCallback<Context, Topic, Data> callback)
        {
            AddSubscription(EventListenerType.ContextTopic, context, topic, callback);

            // The context and topic subscription reports to the topic watchers, passing its real
            // context where a Topic subscription passes null.
            NotifySubscriptionListeners(_topicSubscribes.CopyList(), subscriber, context, topic, callback);
        }

        /// <summary>
        ///     Unsubscribes from context, topic notifications.
        /// </summary>
        /// <param name="subscriber">The subscriber to unsubscribe</param>
        /// <param name="context">The context to unsubscribe from</param>
        /// <param name="topic">The topic to unsubscribe from</param>
        /// <param name="callback">The callback to unsubscribe</param>
        public void Unsubscribe(object subscriber, Context context, Topic topic, EventsCallback<Context, Topic, Data> callback)
        {
            RemoveSubscription(EventListenerType.ContextTopic, context, topic, callback);

            NotifySubscriptionListeners(_topicUnsubscribes.CopyList(), subscriber, context, topic, callback);
        }

        /// <summary>
        ///     Clears a listener callback.
        /// </summary>
        /// <param name="subscriber">The subscriber to remove</param>
        /// <param name="callback">The callback to remove</param>
        public void ClearAll(object subscriber, EventsCallback<Context, Topic, Data> callback)
        {
            // Search for it in all filters and remove it
            foreach (var filter in eventsFilter)
            {
                // The callback is removed under every listener type, context and topic it was
                // subscribed with, not just one.
                if (callback == filter.Value)
                {
                    // The out value overwrites callback with the removed delegate, which is then
                    // passed to the watchers below.
                    eventsFilter.TryRemove(filter.Key, out callback);
                }
            }

            // Only the global unsubscribe watchers are told, once, whatever listener types were
            // cleared.
            NotifySubscriptionListeners(_globalUnsubscribes.CopyList(), subscriber, callback);
        }

        /// <summary>
        ///     Clears all context callbacks.
        /// </summary>
        public void ClearContext()
        {
            // This receives removed values only because TryRemove requires an out argument, and it
            // is never read.
            EventsCallback<Context, Topic, Data> callback;

            // Search for context subscriptions in all filters and remove them
            foreach (var filter in eventsFilter.Keys)
            {
                // ContextTopic entries are removed too, because they also carry a context. Global
                // and Topic entries stay.
                if (EventListenerType.Context == filter.Type || EventListenerType.ContextTopic == filter.Type)
                {
                    eventsFilter.TryRemove(filter, out callback);
                }
            }
        }

        /// <summary>
        ///     Clears all callbacks.
        /// </summary>
        public void Clear()
        {
            // This removes all subscriptions and also all subscription watchers, and announces
            // nothing.
            eventsFilter.Clear();

            _globalSubscribes.Clear();
            _globalUnsubscribes.Clear();
            _contextSubscribes.Clear();
            _contextUnsubscribes.Clear();
            _topicSubscribes.Clear();
            _topicUnsubscribes.Clear();
        }

        /// <summary>
        ///     Publish (raise) an event.
        /// </summary>
        /// <param name="publisher">The publisher to publish this event as</param>
        /// <param name="topic">The topic to publish with</param>
        /// <returns>Returns true if all events were dispatched, false if at least 1 was not and stopOnFail was true</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Publish(object publisher, Topic topic)
        {
            // Context is passed as null, so only listeners whose stored context is null or not
            // checked can match.
            return PublishInternal(publisher, null, topic, null, false);
        }

        /// <summary>
        ///     Publish (raise) an event.
        /// </summary>
        /// <param name="publisher">The publisher to publish this event as</param>
        /// <param name="topic">The topic to publish with</param>
        /// <param name="data">The data to publish with</param>
        /// <returns>Returns true if all events were dispatched, false if at least 1 was not and stopOnFail was true</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Publish(object publisher, Topic topic, Data data)
        {
            return PublishInternal(publisher, null, topic, data, false);
        }

        /// <summary>
        ///     Publish (raise) an event.
        /// </summary>
        /// <param name="publisher">The publisher to publish this event as</param>
        /// <param name="topic">The topic to publish with</param>
        /// <param name="data">The data to publish with</param>
        /// <param name="stopOnFail">Stop raising event on any failure, else try to publish to everyone</param>
        /// <returns>Returns true if all events were dispatched, false if at least 1 was not and stopOnFail was true</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Publish(object publisher, Topic topic, Data data, bool stopOnFail)
        {
            // With stopOnFail set, the result is false as soon as one listener returns false.
            return PublishInternal(publisher, null, topic, data, stopOnFail);
        }

        /// <summary>
        ///     Publish (raise) an event.
        /// </summary>
        /// <param name="publisher">The publisher to publish this event as</param>
        /// <param name="context">The context to publish with</param>
        /// <param name="topic">The topic to publish with</param>
        /// <param name="data">The data to publish with</param>
        /// <returns>Returns true if all events were dispatched, false if at least 1 was not and stopOnFail was true</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Publish(object publisher, Context context, Topic topic, Data data)
        {
            return PublishInternal(publisher, context, topic, data, false);
        }

        /// <summary>
        ///     Publish (raise) an event.
        /// </summary>
        /// <param name="publisher">The publisher to publish this event as</param>
        /// <param name="context">The context to publish with</param>
        /// <param name="topic">The topic to publish with</param>
        /// <param name="data">The data to publish with</param>
        /// <param name="stopOnFail">Stop raising event on any failure, else try to publish to everyone</param>
        /// <returns>Returns true if all events were dispatched, false if at least 1 was not and stopOnFail was true</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Publish(object publisher, Context context, Topic topic, Data data, bool stopOnFail)
        {
            // Context and topic both take part in matching, so Context, Topic, ContextTopic and
            // Global listeners can all be reached by one call.
            return PublishInternal(publisher, context, topic, data, stopOnFail);
        }

        /// <summary>
        ///     Publish (raise) an event.
        /// </summary>
        /// <param name="publisher">The publisher to publish with</param>
        /// <param name="context">The context to publish with</param>
        /// <param name="topic">The topic to publish with</param>
        /// <param name="data">The data to publish with</param>
        /// <param name="stopOnFail">Stop raising event on any failure, else try to publish to everyone</param>
        /// <returns>Returns true if all events were dispatched, false if at least 1 was not and stopOnFail was true</returns>
        protected bool PublishInternal(object publisher, object context, object topic, object data, bool stopOnFail)
        {
            // A missing context or data stands for its type's default.
            context = context ?? default(Context);
            data = data ?? default(Data);
            // Enumerating a ConcurrentDictionary does not lock it. Order is unspecified, and
            // subscriptions added or removed during a publish may or may not be seen.
            foreach (var filter in eventsFilter)
            {
                if (ShouldNotify(filter.Key, context, topic))
                {
                    try
                    {
                        // Only an explicit false counts as failure, and only a false return can
                        // stop the loop. An exception is logged and publishing goes on, even when
                        // stopOnFail is true.
                        if (filter.Value(publisher, (Context)context, (Topic)topic, (Data)data) == false)
                        {
                            if (stopOnFail)
                            {
                                // Listeners after the failing one are not called. Which ones they
                                // are depends on dictionary order, not on subscription order.
                                return false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Instance.Error(e);
                    }
                }
            }

            // This is also returned when no listener matched, or when every listener threw.
            return true;
        }

        /// <summary>
        ///     Indicates if notification should be sent to subscriber.
        /// </summary>
        /// <param name="eventsFilter">The event filter instance</param>
        /// <param name="context">An optional context instance to filter on</param>
        /// <param name="topic">An optional topic instace to filter on</param>
        /// <returns>Returns true to notify subscriber, false otherwise</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool ShouldNotify(EventsFilter eventsFilter, object context, object topic)
        {
            // A Context listener gets every topic for its context, and a Topic listener gets every
            // context for its topic. Because Equals(null, null) is true, publishing with a null
            // context reaches Context listeners that subscribed with a null context. For example,
            // Publish(p, t) reaches Global listeners, Topic listeners for t, and ContextTopic
            // listeners subscribed with a null context and topic t.
            switch (eventsFilter.Type)
            {
                case EventListenerType.Global:
                    // always notify on a global subscription
                    return true;

                case EventListenerType.Context:
                    if (Equals(context, eventsFilter.Context))
                    {
                        return true;
                    }

                    break;

                case EventListenerType.Topic:
                    if (Equals(topic, eventsFilter.Topic))
                    {
                        return true;
                    }

                    break;

                case EventListenerType.ContextTopic:
                    // Both parts must match. A ContextTopic listener for (c, t) gets nothing from
                    // Publish(p, t), because that call publishes with a null context.
                    if (Equals(context, eventsFilter.Context) && Equals(topic, eventsFilter.Topic))
                    {
                        return true;
                    }

                    break;
            }

            return false;
        }
    }
}
