/*
 * Turns card-reader and card events into client commands and hands each one to the executor given
 * at construction; the session id and index are captured once and sent only with the reader-mount
 * request.
 */
using System;
using Com.Jalsarix.SmartCard.Impl.Commands;

namespace Com.Jalsarix.SmartCard.Impl.Crp
{
    /* A thin wrapper class - base routine to convert the server event into a corresponding
     * client commands and execute them
     * */
    internal class ServerCardEventsListenerImpl : IServerCardEventsListener
    {
        private readonly ClientCommandsExecutor _handler;
        private readonly EventsListenerManager _eventsListenerManager;
        private readonly uint _rfbSessionId;
        private readonly int _msindex;

        public ServerCardEventsListenerImpl(ClientCommandsExecutor handler, uint rfbSessionID, int msindex,
            EventsListenerManager eventsListenerManager)
        {
            this._handler = handler;
            this._rfbSessionId = rfbSessionID;
            this._msindex = msindex;
            this._eventsListenerManager = eventsListenerManager;
        }

        /// <summary>
        /// The transmit handler is not stored here; it is registered with the listener manager
        /// under ICardTransmitHandler, so other code can fetch it through GetListeners for that
        /// type.
        /// </summary>
        public void SetCardTransmitHandler(ICardTransmitHandler transmitHandler)
        {
            _eventsListenerManager.AddListener<ICardTransmitHandler>(typeof(ICardTransmitHandler), transmitHandler);
        }

        public void CardReaderInserted()
        {
            _handler.ExecuteClientCommands(new MountCardReaderRequest(this._rfbSessionId, _msindex));
        }

        public void CardInserted(String proto, byte[] atrBytes)
        {
            _handler.ExecuteClientCommands(new CardInsertedMessage(proto, atrBytes));
        }

        public void CardReaderRemoved()
        {
            // Removing the reader is reported as a quit message, not as a card-removed message.
            _handler.ExecuteClientCommands(new QuitMessageFromClient());
        }

        public void CardRemoved()
        {
            _handler.ExecuteClientCommands(new CardRemovedMessage());
        }

        public void Transmit(byte[] data)
        {
            // The bytes passed in are sent to the device as a response APDU.
            _handler.ExecuteClientCommands(new ResponseAPDU(data));
        }
    }
}
