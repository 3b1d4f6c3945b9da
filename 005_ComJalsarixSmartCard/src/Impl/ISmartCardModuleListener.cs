/*
 * Adds a card-reader-inserted callback to the reader listener events.
 */
namespace Com.Jalsarix.SmartCard.Impl
{
    internal interface ISmartCardModuleListener : ISmartCardReaderListener
    {
        void CardReaderInserted(string cardReaderName);
    }
}
