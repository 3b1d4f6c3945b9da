using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using log4net;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.SmartCard.Impl.Commands;

namespace Com.Jalsarix.SmartCard.Impl.Crp
{
    /// <summary>
    /// This is the real implementation of the CRP stack/interpreter
    /// It sets up the CRP connection with the device and then delegates specific CRP message handling to CRP Handler for a specific
    /// protocol version. It also receives CRP messages from the device and then delegates it to the CRP handler as well for processing
    /// based on the negotiated protocol version
    /// </summary>
    internal class CRPHandler : NetworkProtocolClient, ClientCommandsExecutor, EventsListenerManager
    {
        /// <summary>
        /// CRP Protocol handler 
        /// </summary>
        private volatile CRPProtoHandlerBase _protoHandler = null;
        /// <summary>
        /// This stores the listeners . Internal access for testing purposes
        /// </summary>
        private readonly Dictionary<Type, List<Object>> _listenersMap = new Dictionary<Type, List<Object>>();
        /// <summary>
        ///  Logger
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CRPHandler));

        /// <summary>
        /// The version fields start at -1 until a device version message has been accepted.
        /// </summary>
        public CRPHandler()
        {
            this.versionMinor = -1;
            this.versionMajor = -1;
        }

        /// <summary>
        /// Assumes negotiation finished, since the protocol handler is only set by
        /// LoadProtocolHandler; a disconnect before that dereferences a null handler.
        /// </summary>
        protected override void Disconnected(bool disconnectedLocally, Exception e)
        {
             this._protoHandler.HandleDisconnection();

             // GetListeners returns a copy, so a listener may remove itself during this loop
             // without breaking the enumeration.
             foreach (Object o in GetListeners(typeof(ISmartCardSessionEventsListener)))
             {
                 ((ISmartCardSessionEventsListener)o).Disconnected(disconnectedLocally, e);
             }
        }

        protected override String GetProtocolName()
        {
            return "CRP";
        }

        protected override Core.ProtocolException LoadException(String s)
        {
            return new SmartCardException(s);
        }

        protected override void LoadPdus()
        {
        }

        protected override void ProcessInitialHandshake(byte msgType)
        {
        }

        /// <summary>
        /// Order matters: hello, read the device version, load the matching handler, then accept.
        /// The accept is only sent once a handler class for that version exists, so an unsupported
        /// version fails before the device is told it was accepted.
        /// </summary>
        protected override void NegotiateProtocolVersion()
        {
            // Start the protocol negotiation
            new CRPHelloMessage().WriteMessage(sOut);
            // get response
            CRPVersionMessage v = (CRPVersionMessage)(new CRPVersionMessage().ReadMessage(sIn));
            LoadProtocolHandler(v);
            // send response
            new CRPVersionAcceptMessage(v.VersionMajor, v.VersionMinor).WriteMessage(sOut);

            // The executor and listener manager are attached only after the handshake, because the
            // handler instance does not exist until the version is known.
            InitialHandshakeFinished();
            // can be done only after we negotiate protocol version
            _protoHandler.SetClientCommandsExecutor(this);
            _protoHandler.SetEventsListenerManager(this);
        }

        protected override void ProcessProtocol()
        {
            // Authentication must be the first message after negotiation; the loop then runs until
            // shouldRun turns false.
            SendAuthenticationMessage();
            while (shouldRun)
            {
                HandleMessage(_protoHandler);
            }
        }

        private void SendAuthenticationMessage()
        {
            // The RDM session ID takes precedence over the HTTP session ID when both are present.
            if (rdmSessionID != null)
            {
                this.ExecuteClientCommands(new AuthRDMRequest(rdmSessionID));
            }
            else if (httpSessionID != null)
            {
                this.ExecuteClientCommands(new AuthHttpIDGetChallenge(httpSessionID));
            }
            else
            {
                throw new SmartCardException("No Authentication information available");
            }
        }

        private void HandleMessage(CRPProtoHandlerBase p)
        {
            // The message type byte is read first and selects the producer, which then reads the
            // message body from the same stream.
            ExecuteCommand(p, p.GetMessageToCommandProducerAsIMessageToCommandProducerBase(ReadServerMessageType()));
        }

        private void ExecuteCommand(CRPProtoHandlerBase p, IMessageToCommandProducerBase command)
        {
            if (command == null)
            {
                // An unknown message type cannot be skipped because its length is unknown, so the
                // stream is abandoned.
                throw new SmartCardException("Protocol Error: Unknown Protocol message received");
            }
            command = command.ReadMessage(sIn);
            Logger.Info("Received Command " + command);
            p.ExecuteCommand(command);
        }
        
        /// <summary>
        /// Loads the protocol handler impl class for handling a particular protocol version
        /// </summary>
        /// <param name="version"> the version information as obtained from the device</param>
        private void LoadProtocolHandler(CRPVersionMessage version)
        {
            // For version 1.0 this builds "<namespace>.V01_00.CRPProtoHandlerV01_00", so each
            // version's handler must follow this exact namespace and class name.
            String className = typeof(CRPHandler).Namespace + "." + version.GetVersionAsString() + ".CRPProtoHandler" + version.GetVersionAsString();
            CRPHandler.Logger.Info("Loading CRP Protocol Handler impl class with name - " + className);
            // GetCallingAssembly is the assembly of the caller of this method, so the handler
            // classes must live in that assembly.
            Type clazz = Assembly.GetCallingAssembly().GetType(className);

            if (clazz == null)
            {
                throw new SmartCardIncompatibleProtoException("Unable to find the Handler class :" + className);
            }

            /* Check if the class implements the CRPProtoHandler class and throw an exception if it doesn't as we currently depend on it */
            Type[] interfaces = clazz.GetInterfaces();

            bool foundProperType = false;
            // A closed generic interface never equals the open definition, so each generic
            // interface is compared through GetGenericTypeDefinition.
            foreach (Type t in interfaces)
            {
                /* Check the the odd documentation on how to perform generic type comparison*/
                if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(CRPProtoHandler<>)))
                {
                    foundProperType = true;
                    break;
                }
            }

            if (!foundProperType)
            {
                throw new SmartCardException("Protocol Handler does not derive from CRPProtoHandler class");
            }
            
            try
            {
                // The handler class needs a public parameterless constructor; any construction
                // failure is wrapped as a SmartCardException.
                this._protoHandler = (CRPProtoHandlerBase)Activator.CreateInstance(clazz);
            }
            catch (Exception e)
            {
                throw new SmartCardException(e);
            }         
        }

        /// <summary>
        /// Executes the client commands and sends the required message to the device. Also waits for the message as required
        /// by the CRP impl class to which the command belongs
        /// </summary>
        /// <typeparam name="T"> the visitor type for the specific command</typeparam>
        /// <param name="command"> the command to execute</param>
        public void ExecuteClientCommands<T>(SupportsVisitor<T> command)
        {
            CRPHandler.Logger.Info("Sending command for execution - " + command);
            try
            {
                // IO and smart card errors close the connection and notify listeners without
                // rethrowing; any other exception is rethrown after the same cleanup.
                _protoHandler.ExecuteClientCommands(sOut, sIn, command);
            }
            catch (IOException ex)
            {
                this.Close();
                Disconnected(false, ex);
            }
            catch (SmartCardException ex)
            {
                this.Close();
                Disconnected(false, ex);
            }
            catch (Exception ex)
            {
                this.Close();
                Disconnected(false, ex);
                // "throw ex" resets the stack trace to this line.
                throw ex;
            }
        }

        /// <summary>
        /// Adds a listener
        /// </summary>
        /// <param name="t"> type of the listener</param>
        /// <param name="l">  instance of the listener object</param>
        public void AddListener<T>(Type t, T l)
        {
            // check for the correct type
            if (t.IsAssignableFrom(l.GetType()))
            {
                // Listeners are stored under the type passed in, not the object's runtime type,
                // and a listener that is not assignable to that type is silently ignored.
                lock (_listenersMap)
                {
                    // fetch or create the listener list by type
                    List<Object> listeners;
                    if (!_listenersMap.ContainsKey(t))
                    {
                        listeners = new List<object>();
                        _listenersMap.Add(t, listeners);
                    }
                    else
                    {
                        listeners = _listenersMap[t];
                    }
                    // Duplicates are not checked, so adding the same listener twice makes it
                    // receive each event twice.
                    listeners.Add(l);
                }
            }
        }

        /// <summary>
        /// Removes a listener
        /// </summary>
        /// <param name="t"> type of the listener</param>
        /// <param name="l">  instance of the listener object</param>
        public void RemoveListener<T>(Type t, T l)
        {
            // check for the correct type
            if (t.IsAssignableFrom(l.GetType()))
            {
                lock (_listenersMap)
                {
                    // fetch the listener list by type
                    if (_listenersMap.ContainsKey(t))
                    {
                        // List.Remove drops only the first match, so a listener added twice must
                        // be removed twice.
                        _listenersMap[t].Remove(l);
                    }
                }
            }
        }

        /// <summary>
        /// Returns listeners of a specific type
        /// </summary>
        /// <param name="t"> type of the listener</param>
        public List<Object> GetListeners(Type t)
        {
            List<Object> listeners = null;
            lock (_listenersMap)
            {
                // copy the listener list by type or create an empty one
                if (_listenersMap.ContainsKey(t))
                {
                    // A copy is returned so callers can iterate outside the lock while listeners
                    // are added or removed.
                    listeners = new List<object>(_listenersMap[t]);
                }
                else
                {
                    listeners = new List<object>();
                }
            }
            return listeners; 
        }
    }
}
