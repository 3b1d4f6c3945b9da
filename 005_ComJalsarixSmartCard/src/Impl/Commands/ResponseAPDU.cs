/*
 * Holds a response byte array with a sequence number that is read and written under a lock on the
 * instance, and hands itself to a visitor's HandleRAPDU.
 */
namespace Com.Jalsarix.SmartCard.Impl.Commands
{
    internal class ResponseAPDU : SupportsVisitor<CommandVisitorV01_00>
    {
        public ResponseAPDU(byte[] data)
        {
            // The array reference is kept as given, so later changes by the caller show through
            // Data.
            _data = data;
        }
        
        public byte[] Data
        {
            get
            {
                return _data;
            }
        }
        public int SequenceNum
        {
            get
            {
                // Both accessors lock the same object, so reads and writes of the number are
                // serialized.
                lock (this)
                {
                    return _sequenceNum;
                }
            }
            set
            {
                lock (this)
                {
                    _sequenceNum = value;
                }
            }
        }

        public void Accept(CommandVisitorV01_00 visitor)
        {
            visitor.HandleRAPDU(this);
        }

        private readonly byte[] _data;
        private int _sequenceNum;
    }
}
