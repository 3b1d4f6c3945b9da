/*
 * Handler that LoadRapHandler uses to agree on the protocol version. It fills only the V01_00
 * hello and version messages and refuses ProcessInitialHandshake, so it cannot run the full
 * message loop.
 */
using System;

using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.AudioCore.Impl;
using Com.Jalsarix.AudioCore.Impl.Rap.V01_00;
using log4net;

namespace Com.Jalsarix.AudioCore.Impl.Rap
{
    class RapVersionNegotiator : RapHandler
    {
        protected override void LoadPdus()
        {
            helloMsg = new RapHelloMsgV01_00();
            versionMsgIn = new RapVersionMsgV01_00();
            versionMsgOut = new RapVersionMsgV01_00();
        }

        protected override void ProcessInitialHandshake(byte msgType)
        {
            throw new NotSupportedException();
        }
    }
}
