/*
 * Field-less reply to a ping. Accept only dispatches to HandlePongResponse.
 */
using Com.Jalsarix.SmartCard.Impl.Crp.V01_00;

namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal class PongResponse : SupportsVisitor<CommandVisitorV01_00> {

        public void Accept(CommandVisitorV01_00 visitor) {
            visitor.HandlePongResponse(this);
        }
    }
}
