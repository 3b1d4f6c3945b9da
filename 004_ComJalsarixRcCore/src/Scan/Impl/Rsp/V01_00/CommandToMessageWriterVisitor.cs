/*
 * Serialises each version 1.0 client command onto the output stream as a visitor: each Handle
 * method writes its command's bytes and flushes. Stream must be assigned before any Handle call,
 * because every method writes to it without a check. Text fields are encoded as ISO-8859-1.
 */
using System;
using Com.Jalsarix.RcCore.Scan.Impl.Commands;
using log4net;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    class CommandToMessageWriterVisitor : CommandVisitorV01_00
    {
        private readonly ILog logger;

        /// <summary>
        /// The caller sets this to the connection's output stream before visiting a command.
        /// </summary>
        public MonitoringDataOutputStream Stream { get; set; }

        public CommandToMessageWriterVisitor(ILog logger)
        {
            this.logger = logger;
        }

        public void HandleAuthNamePassRequest(AuthNamePassRequest authNamePassRequest)
        {
            logger.Info("Writing command on Socket " + authNamePassRequest);
            MonitoringDataOutputStream s = Stream;
            // Name and password form two zero bytes, two unsigned 16-bit lengths, then the raw
            // name bytes followed by the raw password bytes.
            s.WriteByte(0);
            s.WriteByte(0);

            byte[] name = StringEncoding.StringToEncoding(authNamePassRequest.UserName, "ISO-8859-1");
            byte[] pass = StringEncoding.StringToEncoding(authNamePassRequest.Password, "ISO-8859-1");

            s.WriteUnsignedShort((ushort)name.Length);
            s.WriteUnsignedShort((ushort)pass.Length);
            s.Write(name);
            s.Write(pass);
            s.Flush();
        }

        public void HandleAuthRDMRequest(AuthRDMRequest authRDMRequest)
        {
            logger.Info("Writing command on Socket " + authRDMRequest);
            MonitoringDataOutputStream s = Stream;
            // Message type 7 is followed by one length byte that counts the appended NUL; for
            // example, the session id "abc" gives a length of 4.
            s.WriteByte(7);
            byte[] name = StringEncoding.StringToEncoding(authRDMRequest.RdmSessionId + '\0', "ISO-8859-1");
            s.WriteByte((byte)name.Length);
            s.Write(name);
            s.Flush();
        }

        public void HandleHttpIDChallengeResponse(AuthHttpIDChallResponse authHttpIDChallResponse)
        {
            logger.Info("Writing command on Socket " + authHttpIDChallResponse);
            MonitoringDataOutputStream s = Stream;
            DigestFactory.Digest digest;
            // A challenge whose text starts with "{SHA256}" selects SHA-256; every other challenge
            // uses SHA-1.
            if(StringEncoding.StringFromAnsi(authHttpIDChallResponse.Challenge).StartsWith("{SHA256}"))
            {
                digest = DigestFactory.Digest.SHA256;
            } else
            {
                digest = DigestFactory.Digest.SHA1;
            }
            string response;
            try
            {
                response = Util.GetChallengeResponse(authHttpIDChallResponse.Challenge, digest, authHttpIDChallResponse.HttpSessionId);
            }
            catch(Exception e)
            {
                throw new ScanCoreException(e);
            }
            byte[] outbuf = StringEncoding.StringToEncoding(response, "ISO-8859-1");
            // Only 64- or 32-byte responses are sent; the message is "RSP RESP=" plus the
            // response, 73 or 41 bytes.
            if(64 != outbuf.Length && 32 != outbuf.Length)
            {
                throw new ScanCoreException("Response has invalid length");
            }
            var msg = new byte[outbuf.Length + 9];
            System.Array.Copy(StringEncoding.StringToEncoding("RSP RESP=", "ISO-8859-1"), 0, msg, 0, 9);
            System.Array.Copy(outbuf, 0, msg, 9, outbuf.Length);
            s.Write(msg);
            s.Flush();
        }

        public void HandleHttpIDGetChallenge(AuthHttpIDGetChallenge authHttpIDGetChallenge)
        {
            logger.Info("Writing command on Socket " + authHttpIDGetChallenge);
            MonitoringDataOutputStream s = Stream;
            // The challenge request is the single type byte 6 with no body.
            s.WriteByte(6);
            s.Flush();
        }

        public void HandleScanSessionRequest(ScanSessionRequest scanSessionRequest)
        {
            logger.Info("Writing command on Socket " + scanSessionRequest);
            MonitoringDataOutputStream s = Stream;
            // Type 1, then a count byte, then all per-id length bytes, then all id bytes; for
            // example, ids "a" and "bc" give 1, 2, 1, 2, 'a', 'b', 'c'.
            s.WriteByte(1);
            var ids = scanSessionRequest.PortIds;
            s.WriteByte((byte)ids.Length);
            var barray = new byte[ids.Length][];
            for (int i = 0; i < ids.Length; i++)
            {
                var id = ids[i];
                barray[i] = StringEncoding.StringToEncoding(id, "ISO-8859-1");
                s.WriteByte((byte)barray[i].Length);
            }
            foreach(byte[] b in barray)
            {
                s.Write(b);
            }
            s.Flush();
        }

        public void HandlePongResponse(PongResponse pongResponse)
        {
            logger.Info("Writing command on Socket " + pongResponse);
            MonitoringDataOutputStream s = Stream;
            // A pong is the single type byte 5.
            s.WriteByte(5);
            s.Flush();
        }

        public void HandleQuitMessageFromClient(QuitMessageFromClient quitMessageFromClient)
        {
            logger.Info("Writing command on Socket " + quitMessageFromClient);
            var s = Stream;
            // Quit is 8 bytes: type 3, a zero byte, a zero short, then the 32-bit reason.
            s.WriteByte(3);
            s.WriteByte(0);
            s.WriteShort(0);
            s.WriteInt(quitMessageFromClient.Reason);
            s.Flush();
        }
    }
}
