namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    /** 
     * interface for the executor of client commands triggered by the rsp proto handler
     */
    interface ClientCommandsExecutor
    {
        /// <summary>
        /// Execute a command. This calls the 'Accept'-method of the command. It has to called internally with the handler that should take responsibility of the command
        /// It is recommended, that the implementation throws an exception (type: IllegalArgumentException) if <code>command</code> is null.
        /// </summary>
        /// <param name="command">
        /// the command to be executed (accepted)  </param>
        void ExecuteClientCommands<TS>(SupportsVisitor<TS> command);
    }
}
