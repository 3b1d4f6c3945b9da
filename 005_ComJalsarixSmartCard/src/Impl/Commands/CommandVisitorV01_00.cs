/*
 * Visitor with one handler per command class. Each command's Accept calls exactly one of these
 * methods. Adding a command type therefore means adding a method here, and because this is an
 * interface, every implementation must then define it.
 */
namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal interface CommandVisitorV01_00 {
        void HandleAuthRDMRequest(AuthRDMRequest authRDMRequest);

        void HandleHttpIDGetChallenge(AuthHttpIDGetChallenge authHttpIDGetChallenge);

        void HandleHttpIDChallengeResponse(AuthHttpIDChallResponse authHttpIDChallResponse);

        void HandleMountCardReaderRequest(MountCardReaderRequest mountCardReaderRequest);

        void HandleQuitMessageFromClient(QuitMessageFromClient quitMessageFromClient);

        void HandleCardInsertedMessage(CardInsertedMessage cardInsertedMessage);

        void HandleCardRemovedMessage(CardRemovedMessage cardRemovedMessage);

        void HandlePongResponse(PongResponse pongResponse);

        void HandleRAPDU(ResponseAPDU responseAPDU);
    }
}
