using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp
{
    /// <summary>
    /// This class serves as a adapter: to convert a MessageToCommandProducer<T> into a MessageToCommandProducerBase.
    /// Think this as a adapter pattern - we don't control the MessageToCommandProducer's implementation but its quite natural that
    /// our crp protocol handler will convert it to a MessageToCommandProducerBase object, that's the reason for this type.
    /// This might need some time to get accustomed to but I have looked at other ways of doing this without creating
    /// a adapter class but all at the cost of breaking the API: This breakage is probably costlier and needs lot more maint effort
    /// than introducing a adapter.
    /// </summary>
    internal class MessageToCommandProducerToBaseAdapter<T> : IMessageToCommandProducerBase
    {
        private readonly IMessageToCommandProducer<T> _messageToCommandProducer;

        public MessageToCommandProducerToBaseAdapter(IMessageToCommandProducer<T> messageToCommandProducer)
        {
            this._messageToCommandProducer = messageToCommandProducer;
        }

        public IMessageToCommandProducer<T> MessageToCommandProducer 
        {
            get
            {
                return _messageToCommandProducer;
            }
        }

        public IMessageToCommandProducerBase ReadMessage(MonitoringDataInputStream mis)
        {
            // Reading returns a new adapter around the freshly read message, leaving this template
            // instance unchanged for reuse.
            return new MessageToCommandProducerToBaseAdapter<T>(this.MessageToCommandProducer.ReadMessage(mis));
        }

        public override string ToString()
        {
            return this._messageToCommandProducer.ToString();
        }
    }
}
