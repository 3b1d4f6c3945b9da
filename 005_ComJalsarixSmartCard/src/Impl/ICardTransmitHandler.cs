/*
 * Single-method sink for a byte array to transmit.
 */
namespace Com.Jalsarix.SmartCard.Impl {
    internal interface ICardTransmitHandler {
        void Transmit(byte[] data);
    }
}
