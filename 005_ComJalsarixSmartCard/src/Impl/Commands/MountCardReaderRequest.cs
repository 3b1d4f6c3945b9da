/*
 * Command asking to mount a card reader, carrying an RFB session id and an msindex value that stay
 * unchanged after construction. Accept routes it to HandleMountCardReaderRequest. Both
 * ISmartCardCore session factories also take these same two values as arguments.
 */
using Com.Jalsarix.SmartCard.Impl.Crp.V01_00;

namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal class MountCardReaderRequest : SupportsVisitor<CommandVisitorV01_00> {

        private readonly uint _rfbSessionId;
        private readonly int _msindex;

        public MountCardReaderRequest(uint rfbSessionID, int msindex) {
            this._rfbSessionId = rfbSessionID;
            this._msindex = msindex;
        }

        public int Msindex {
            get {
                return _msindex;
            }
        }

        public uint RfbSessionId {
            get {
                return _rfbSessionId;
            }
        }

        public void Accept(CommandVisitorV01_00 visitor) {
            visitor.HandleMountCardReaderRequest(this);
        }
    }
}
