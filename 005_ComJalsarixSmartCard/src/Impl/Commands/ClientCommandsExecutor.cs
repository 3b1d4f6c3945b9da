/*
 * Runs a command built for any visitor type T.
 */
namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal interface ClientCommandsExecutor {

        void ExecuteClientCommands<T>(SupportsVisitor<T> command);
    }
}
