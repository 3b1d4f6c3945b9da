/*
 * Declares one handler each for authentication replies, ping requests, server quit requests and
 * scan session responses.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    interface RspMessageHandlerV01_00
    {
        void HandleAuthResponse(AuthResponse authResponse);
        void HandlePingRequest(PingRequest pingRequest);
        void HandleQuitRequestFromServer(QuitRequestFromServer quitRequestFromServer);
        void HandleScanSessionResponse(ScanSessionResponse scanSessionResponse);
    }
}
