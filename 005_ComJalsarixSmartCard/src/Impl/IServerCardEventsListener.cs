/*
 * Receives card reader and card events plus data to transmit. The transmit handler is supplied
 * through SetCardTransmitHandler.
 */
namespace Com.Jalsarix.SmartCard.Impl {
    internal interface IServerCardEventsListener {

        void SetCardTransmitHandler(ICardTransmitHandler transmitHandler);

        void CardReaderInserted();

        void CardInserted(string proto, byte[] atrBytes);

        void CardReaderRemoved();

        void CardRemoved();

        void Transmit(byte[] data);
    }
}
