/*
 * Reads a terminal block configuration in a fixed order: an optional type byte, a blink-capability
 * boolean, an action byte and a blink-interval byte. Action bytes 0, 1, 2 and 4 become OFF, ON,
 * BLINK and KVM_STATUS, and any other value, 3 included, becomes OFF. The result replaces
 * TerminalBlockConfig.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_32 {
    class RfbTerminalConfigMsgV01_32 : RfbTerminalConfigMsg {
        public override void Read(MonitoringDataInputStream sIn, bool skipType) {
            // With skipType true the caller has already consumed the type byte, so reading starts
            // at the capability flag.
            if (!skipType)
                sIn.ReadByte();
            bool blinkCapability = sIn.ReadBoolean();
            TerminalBlockConfig.ActionType action;
            switch (sIn.ReadByte()) {
            case 0:
                action = TerminalBlockConfig.ActionType.OFF;
                break;
            case 1:
                action = TerminalBlockConfig.ActionType.ON;
                break;
            case 2:
                action = TerminalBlockConfig.ActionType.BLINK;
                break;
            case 4:
                action = TerminalBlockConfig.ActionType.KVM_STATUS;
                break;
            default:
                action = TerminalBlockConfig.ActionType.OFF;
                break;
            } 
            int blinkInterval = sIn.ReadByte();
            TerminalBlockConfig = new TerminalBlockConfig(blinkCapability, action, blinkInterval);
        }
    }
}
