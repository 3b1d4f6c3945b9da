/*
 * Listener for one combined removal and reinsertion on a named reader.
 */
using System;

namespace Com.Jalsarix.SmartCard.Impl
{
    internal interface ISmartCardReaderAtomicEventsListener
    {

        void RemoveAndReinsert(string cardReaderName, IntPtr hContext);
    }
}
