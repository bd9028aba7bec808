using System.ServiceModel;

namespace Jalvaro
{	    
    ///<summary>Access to core services provided by the publish/subscribe message bus.</summary>
    [ServiceContract(CallbackContract = typeof(IEventCallback))]
    public interface IEvents
    {
        /// <summary>
        /// Request-reply, so the caller learns whether the subscription took effect.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool Subscribe(string publisherId, string type);

        [OperationContract(IsOneWay = false)]
        bool SubscribePublisher(string publisherId, string publisherType);

        [OperationContract(IsOneWay = false)]
        bool Unsubscribe(string publisherId, string type);

        [OperationContract(IsOneWay = false)]
        bool UnsubscribePublisher(string publisherId, string publisherType);

        [OperationContract(IsOneWay = false)]
        bool RegisterPublisher(string publisherId, string publisherType);

        [OperationContract(IsOneWay = false)]
        bool UnRegisterPublisher(string publisherId, string publisherType);

        [OperationContract(IsOneWay = false)]
        bool UnsubscribeAll(string publisherId);

        /// <summary>
        /// One-way: the publisher gets no result and no fault back from these calls. Each overload
        /// has an operation name of its own, as a contract needs.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void Publish(string id, string type, IItemContainer updates);

        [OperationContract(IsOneWay = true, Name = "PublishItem")]
        void Publish(string id, string type, Item item);

        [OperationContract(IsOneWay = true, Name = "PublishValue")]
        void Publish(string id, string type, string value);
    }

    ///<summary>Callback provided for subscribers.</summary>
    public interface IEventCallback
    {
        /// <summary>
        /// One-way so a slow subscriber does not block the bus that calls back.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnPublish(string id, string type, IItemContainer updates);
    }

    ///<summary>Returns true if the message was successfully processed.</summary>
    public class Response
    {
        /// <summary>
        /// Set to true only when the message was processed.
        /// </summary>
        public bool IsSuccess { get; set; }
    }
}
