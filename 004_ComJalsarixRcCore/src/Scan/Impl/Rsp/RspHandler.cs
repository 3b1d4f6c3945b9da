/*
 * Runs the RSP protocol over the base network client. During version negotiation it sends a hello,
 * reads the server's version, loads a matching version-specific handler by reflection and echoes
 * the version back as accepted. After that it sends one authentication command and then loops: it
 * reads a message type, asks the handler for a parser, parses the body and hands the result to the
 * handler. Outgoing commands go through ExecuteClientCommands, which delegates to the loaded
 * handler, so nothing can be sent before negotiation has set protoHandler. The generic adapter
 * lets every message producer travel through the non-generic base type.
 */
using System;
using System.IO;
using Com.Jalsarix.RcCore.Scan.Impl.Commands;
using log4net;
using Com.Jalsarix.RcCore.Impl.Rfb;
using Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00;
using Com.Jalsarix.RcCore.Scan.Impl.Rsp;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    /// <summary>
    /// Wraps a typed MessageToCommandProducer&lt;T&gt; so that callers that only know
    /// MessageToCommandProducerBase can read and log it, whatever T a protocol version uses.
    /// </summary>
    class MessageToCommandProducerToBaseAdapter<T> : MessageToCommandProducerBase
    {
        private readonly MessageToCommandProducer<T> _messageToCommandProducer;

        public MessageToCommandProducerToBaseAdapter(MessageToCommandProducer<T> messageToCommandProducer)
        {
            _messageToCommandProducer = messageToCommandProducer;
        }

        public MessageToCommandProducer<T> MessageToCommandProducer
        {
            get
            {
                return _messageToCommandProducer;
            }
        }

        /// <summary>
        /// The wrapped producer acts as a template: its ReadMessage parses the body into a new
        /// producer, and that result is wrapped again so the caller keeps getting the non-generic
        /// type.
        /// </summary>
        public MessageToCommandProducerBase ReadMessage(MonitoringDataInputStream mis)
        {
            return new MessageToCommandProducerToBaseAdapter<T>(this.MessageToCommandProducer.ReadMessage(mis));
        }

        public override string ToString()
        {
            return this._messageToCommandProducer.ToString();
        }
    }

    class RspHandler : NetworkProtocolClient, ClientCommandsExecutor
    {
        /// <summary>
        /// Null until NegotiateProtocolVersion loads a handler; volatile because
        /// ExecuteClientCommands can be called from threads other than the one running the read
        /// loop.
        /// </summary>
        private volatile RspProtoHandlerBase protoHandler = null;

        private readonly EventsListenerManager eventsManager;

        public RspHandler(EventsListenerManager eventManager)
        {
            this.eventsManager = eventManager;
        }

        protected override string GetProtocolName()
        {
            return "RSP";
        }

        protected override void LoadPdus()
        {
        }

        protected override void ProcessInitialHandshake(byte msgType)
        {
        }

        protected override ProtocolException LoadException(string s)
        {
            return new ScanCoreException(s);
        }

        protected override void NegotiateProtocolVersion()
        {
            // The order is fixed: hello out, version in, handler load, accept out. An unsupported
            // version throws during the load, before any accept is written.
            new RspHelloMessage().WriteMessage(this.sOut);
            var rspVersionMessage = (RspVersionMessage)new RspVersionMessage().ReadMessage(this.sIn);
            LoadProtocolHandler(rspVersionMessage);
            new RspVersionAcceptMessage(rspVersionMessage.VersionMajor, rspVersionMessage.VersionMinor).WriteMessage(this.sOut);
            InitialHandshakeFinished();

            // The handler gets its executor and event sink only after the handshake, so it cannot
            // emit commands or events earlier.
            protoHandler.SetClientCommandsExecutor(this);
            protoHandler.SetEventsListenerManager(this.eventsManager);
        }

        private void LoadProtocolHandler(RspVersionMessage version)
        {
            // The class name comes from the version; for example, version 1.0 yields "V01_00" and
            // so "Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00.RspProtoHandlerV01_00".
            string className = typeof(RspHandler).Namespace + "." + version.VersionAsString + ".RspProtoHandler" + version.VersionAsString;
            logger.Info("Loading CRP Protocol Handler impl class with name - " + className);

            // The type is looked up in the assembly that called this method; a null result means
            // no handler class exists for the offered version.
            var typeAssemblyCaller = System.Reflection.Assembly.GetCallingAssembly().GetType(className);
            if (typeAssemblyCaller == null)
            {
                throw new ScanCoreException("Unable to find the Handler class :" + className);
            }
            var imp = typeAssemblyCaller.GetInterfaces();
            var implementsInterface = false;
            // The check accepts any closed form of the generic RspProtoHandler<> interface,
            // whatever its type argument.
            foreach (var i in imp)
            {
                if (i.IsGenericType 
                     && (i.GetGenericTypeDefinition()
                      .Equals(typeof(RspProtoHandler<>))))
                {
                    implementsInterface = true;
                    break;
                }
            }

            if(!implementsInterface)
            {
                throw new ScanCoreException("Protocol Handler does not derive from CRPProtoHandler class");
            }

            try
            {
                // The handler class needs a constructor that takes the logger as its only
                // argument; any construction failure is rethrown as ScanCoreException.
                protoHandler = (RspProtoHandlerBase) Activator.CreateInstance(typeAssemblyCaller, new object[] { logger });
            }
            catch(Exception e)
            {
                throw new ScanCoreException(e);
            }
        }

        protected override void ProcessProtocol()
        {
            this.SendAuthenticationMessage();
            // Each pass reads and dispatches exactly one server message; the loop ends only when
            // shouldRun turns false or an exception escapes.
            while(shouldRun)
            {
                this.HandleMessage(protoHandler);
            }
        }

        private void SendAuthenticationMessage()
        {
            // Credentials are tried in a fixed priority: name and password together, then the RDM
            // session id, then the HTTP session id. With none set, protocol processing fails at
            // once.
            if (username != null && password != null)
            {
                ExecuteClientCommands(new AuthNamePassRequest(username, password));
            }
            else if (rdmSessionID != null)
            {
                ExecuteClientCommands(new AuthRDMRequest(rdmSessionID));
            }
            else if (httpSessionID != null)
            {
                ExecuteClientCommands(new AuthHttpIDGetChallenge(httpSessionID));
            }
            else
            {
                throw new ScanCoreException("No Authentication information available");
            }   
        }

        private void HandleMessage(RspProtoHandlerBase p)
        {
            // ReadServerMessageType consumes the type byte, and the handler maps it to a template
            // parser, or to null for an unknown type.
            this.ExecuteCommand(p, p.GetMessageToCommandProducerAsMessageToCommandProducerBase(ReadServerMessageType()));
        }

        private void ExecuteCommand(RspProtoHandlerBase p, MessageToCommandProducerBase command)
        {
            if (command == null)
            {
                throw new ScanCoreException("Protocol Error: Unknown Protocol message received");
            }

            // The body is read only after the type is known; the parsed instance replaces the
            // template and is what gets logged and executed.
            command = command.ReadMessage(this.sIn);
            logger.Info("Received Command " + command);
            p.ExecuteCommand(command);
        }

        public void ExecuteClientCommands<TS>(SupportsVisitor<TS> command)
        {
            logger.Info("Sending command for execution - " + command);
            try
            {
                this.protoHandler.ExecuteClientCommands(this.sOut, this.sIn, command);
            }
            catch(IOException e)
            {
                this.Close();
                base.Disconnected(false, e);
            }
            catch(ScanCoreException e)
            {
                this.Close();
                base.Disconnected(false, e);
            }
            catch (Exception e)
            {
                this.Close();
                base.Disconnected(false, e);
                throw;
            }
        }
    }
}
