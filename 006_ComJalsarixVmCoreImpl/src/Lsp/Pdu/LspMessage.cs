/*
 * Base for LSP messages. It adds response encoding and decoding to ProtocolMessage's request Write
 * and Read. Its Type enum repeats the LspConstants codes so a received type byte can be cast
 * directly to a message kind.
 */
using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu {
    class LspMessage : ProtocolMessage {
        /// <summary>
        /// The message type bytes, equal to LspConstants.
        /// </summary>
        internal enum Type : byte {
            GET_DRIVES = LspConstants.lspGetDrives,
            OPEN = LspConstants.lspOpen,
            CLOSE = LspConstants.lspClose,
            LOCK = LspConstants.lspLockDrive,
            GET_GEOMETRY = LspConstants.lspDetermineGeometry,
            READ = LspConstants.lspReadSectors,
            WRITE = LspConstants.lspWriteSectors,
            GET_MEDIUM_STATE = LspConstants.lspGetMediumStateChange,
            MEDIUM_REMOVED = LspConstants.lspMediumRemovedForChange,
            MEDIUM_INSERTED = LspConstants.lspMediumInsertedAfterChange
        }

        /// <summary>
        /// Both response methods throw NotSupportedException by default. A subclass that has a
        /// response must override both, keeping the same field order on each side.
        /// </summary>
        public virtual void WriteResponse(MonitoringDataOutputStream sOut) {
            throw new NotSupportedException();
        }

        public virtual void ReadResponse(MonitoringDataInputStream sIn) {
            throw new NotSupportedException();
        }
    }
}
