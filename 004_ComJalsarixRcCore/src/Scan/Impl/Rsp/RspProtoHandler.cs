using System.Windows.Forms;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    /// <summary>
    /// This is a handler for all communication performed (not the events performed) in the task scanning.
    /// We do not include the event-performance here following the S.O.L.I.D. principle.
    /// </summary>
    interface RspProtoHandlerBase
    {
        /// <summary>
        /// Execute the a command. This means calling the appropriate handle-method
        ///  of the visitor passed before
        /// </summary>
        /// <param name="sOut">
        /// The stream to write the output to </param>
        /// <param name="sIn">
        /// The stream to read the input from </param>
        /// <param name="command">
        /// The command to be executed </param>
        ///  throws IllegalArgumentException if Stream of visitor was null
        void ExecuteClientCommands<Ts>(MonitoringDataOutputStream sOut, MonitoringDataInputStream sIn, SupportsVisitor<Ts> command);

        /// <summary>
        /// Here you can pass the Client Command Executor respectively <seealso cref="ClientCommandsExecutor"/>
        /// The client ommand executor is the double-dispatch-class
        /// in the pattern creator/consumer/double-dispatch
        /// </summary>
        /// <param name="clientCommandsExecutor">
        ///  throws IllegalArgumentException if the given executor is null </param>
        void SetClientCommandsExecutor(ClientCommandsExecutor clientCommandsExecutor);

        /// <summary>
        /// Here you can pass the events listener manager respectively
        /// <seealso cref="EventsListenerManager"/>
        /// </summary>
        /// <param name="eventsListenerManager">
        ///  throws IllegalArgumentException if the given manager is null </param>
        void SetEventsListenerManager(EventsListenerManager eventsListenerManager);

        /// <summary>
        /// Handles the disconnection of the RSP connection (no more communcation
        /// possible from now)
        /// </summary>
        void HandleDisconnection();
        /// <summary>
        /// Lets callers without the type argument fetch a producer by its command code. The
        /// returned producer pairs with the base ExecuteCommand overload below, so a command can be
        /// read and executed through the non-generic interface.
        /// </summary>
        MessageToCommandProducerBase GetMessageToCommandProducerAsMessageToCommandProducerBase(int command);
        /// <summary>
        /// Base-typed counterpart of the generic ExecuteCommand on RspProtoHandler&lt;T&gt;.
        /// Implementers provide both overloads.
        /// </summary>
        void ExecuteCommand(MessageToCommandProducerBase command);
    }

    /// <summary>
    /// This is a handler for all communication performed (not the events performed) in the task scanning.
    /// We do not include the event-performance here following the S.O.L.I.D. principle.
    /// </summary>
    internal interface RspProtoHandler<T> : RspProtoHandlerBase
    {
        /// <summary>
        /// Returns the message consumer of a command and its fitting message. This is the consumer part of the
        /// pattern consumer/creator/double-dispatch.
        /// </summary>
        /// <param name="command">
        /// the command sent by the server.</param>
        /// <returns> the message consumer for the command.</returns>
        MessageToCommandProducer<T> GetMessageToCommandProducer(int command);
        /// <summary>
        /// Generic form that takes the producer returned by GetMessageToCommandProducer, so the
        /// visitor type is known without a cast.
        /// </summary>
        void ExecuteCommand(MessageToCommandProducer<T> command);
    }
}
