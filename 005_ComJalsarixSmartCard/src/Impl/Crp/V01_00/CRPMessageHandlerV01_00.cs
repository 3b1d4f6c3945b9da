/*
 * Handler for the five messages read from the server in CRP version 01.00. Each producer's Visit
 * calls one of these methods.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.SmartCard.Impl.Commands;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00 {
    internal interface CRPMessageHandlerV01_00 {

        void HandleAuthResponse(AuthResponse authResponse);

        void HandleMountCardReaderResponse(MountCardReaderResponse mountResponse);

        void HandlePingRequest(PingRequest pingRequest);

        void HandleQuitRequestFromServer(QuitRequestFromServer quitRequest);

        void HandleCommandAPDU(CommandAPDURequest capduRequest);

    }
}
