/*
 * A publish/subscribe contract in which each callback is registered at one of four scopes:
 * everything, one context, one topic, or one context and topic. Six events report subscriptions
 * and unsubscriptions, their delegates carrying the subscriber and listener plus the context, or
 * the context and topic, in scope. Publishers pass themselves as the first argument.
 */
namespace Jalvaro
{
    /// <summary>
    /// Each callback receives the publisher, context, topic and data, so one listener can serve
    /// several scopes; callbacks return bool, and Publish returns bool and can take stopOnFail, but
    /// this contract does not fix how those relate.
    /// </summary>
    public delegate bool EventsCallback<Context, Topic, Data>(object publisher, Context context, Topic topic, Data data);
    public delegate void GlobalSubscriptionCallback<Context, Topic, Data>(object subscriber, EventsCallback<Context, Topic, Data> listener);
    public delegate void ContextSubscriptionCallback<Context, Topic, Data>(object subscriber, Context context, EventsCallback<Context, Topic, Data> listener);
    public delegate void TopicSubscriptionCallback<Context, Topic, Data>(object subscriber, Context context, Topic topic, EventsCallback<Context, Topic, Data> listener);

    public interface IEvents<Context, Topic, Data>
    {
        event GlobalSubscriptionCallback<Context, Topic, Data> GlobalSubscribes;
        event GlobalSubscriptionCallback<Context, Topic, Data> GlobalUnsubscribes;

        event ContextSubscriptionCallback<Context, Topic, Data> ContextSubscribes;
        event ContextSubscriptionCallback<Context, Topic, Data> ContextUnsubscribes;

        event TopicSubscriptionCallback<Context, Topic, Data> TopicSubscribes;
        event TopicSubscriptionCallback<Context, Topic, Data> TopicUnsubscribes;

        // Subscribe to all contexts and topics
        void Subscribe(object subscriber, EventsCallback<Context, Topic, Data> callback);
        /// <summary>
        /// Each Unsubscribe mirrors the Subscribe overload above it, taking the same arguments.
        /// </summary>
        void Unsubscribe(object subscriber, EventsCallback<Context, Topic, Data> callback);

        // Subscribe to a specific context and to all topics within that context
        void Subscribe(object subscriber, Context context, EventsCallback<Context, Topic, Data> callback);
        /// <summary>
        /// When Context and Topic are given the same type argument, the context-only and topic-only
        /// overloads share one signature and calls to them become ambiguous.
        /// </summary>
        void Unsubscribe(object subscriber, Context context, EventsCallback<Context, Topic, Data> callback);

        // Subscribe to a specific topic in all contexts
        void Subscribe(object subscriber, Topic topic, EventsCallback<Context, Topic, Data> callback);
        void Unsubscribe(object subscriber, Topic topic, EventsCallback<Context, Topic, Data> callback);

        // Subscribe to a specific context and topic
        void Subscribe(object subscriber, Context context, Topic topic, EventsCallback<Context, Topic, Data> callback);
        void Unsubscribe(object subscriber, Context context, Topic topic, EventsCallback<Context, Topic, Data> callback);

        // Remove the subscriber from everything
        void ClearAll(object subscriber, EventsCallback<Context, Topic, Data> callback);
        void ClearContext();
        void Clear();

        // Publish
        bool Publish(object publisher, Topic topic);
        bool Publish(object publisher, Topic topic, Data data);
        bool Publish(object publisher, Topic topic, Data data, bool stopOnFail);
        bool Publish(object publisher, Context context, Topic topic, Data data);
        bool Publish(object publisher, Context context, Topic topic, Data data, bool stopOnFail);
    }
}
