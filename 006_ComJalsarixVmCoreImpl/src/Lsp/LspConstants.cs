/*
 * Defines the one-byte type codes of the LSP pipe protocol. Each message's Write puts its code
 * first, and LspMessage.Type mirrors these values so that a received byte can be cast to it.
 */
namespace Com.Jalsarix.VmCore.Impl.Lsp {
    static class LspConstants {
        internal const byte lspGetDrives = 0;
        internal const byte lspOpen = 1;
        internal const byte lspClose = 2;
        internal const byte lspLockDrive = 3;
        internal const byte lspDetermineGeometry = 4;
        internal const byte lspReadSectors = 5;
        internal const byte lspWriteSectors = 6;
        internal const byte lspGetMediumStateChange = 7;
        internal const byte lspMediumRemovedForChange = 8;
        internal const byte lspMediumInsertedAfterChange = 9;
    }
}
