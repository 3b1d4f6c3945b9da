/*
 * Field-less command signalling card removal. Its only behaviour is dispatching to
 * HandleCardRemovedMessage.
 */
using Com.Jalsarix.SmartCard.Impl.Crp.V01_00;

namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal class CardRemovedMessage : SupportsVisitor<CommandVisitorV01_00> {

        public void Accept(CommandVisitorV01_00 visitor) {
            visitor.HandleCardRemovedMessage(this);
        }
    }
}
