/*
 * Writes a terminal control request made of a type byte of 171, an action byte and a
 * blink-interval byte. The bytes go through the message's own WriteByte, and the message is then
 * passed whole to sOut.Write. OFF, ON, BLINK and PULSE map to 0 through 3, and any other action,
 * KVM_STATUS included, is sent as 0.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_32 {
    class RfbTerminalControlRequestMsgV01_32 : RfbTerminalControlRequestMsg {
        public override void Write(MonitoringDataOutputStream sOut) {
            WriteByte(171);
            switch (TerminalBlockConfig.Action) {
            case TerminalBlockConfig.ActionType.OFF:
                WriteByte(0);
                break;
            case TerminalBlockConfig.ActionType.ON:
                WriteByte(1);
                break;
            case TerminalBlockConfig.ActionType.BLINK:
                WriteByte(2);
                break;
            case TerminalBlockConfig.ActionType.PULSE:
                WriteByte(3);
                break;
            default:
                WriteByte(0);
                break;
            }
            WriteByte((byte)TerminalBlockConfig.BlinkInterval);
            sOut.Write(this);
        }
    }
}
