/*
 * Carries the outcome of an asynchronous proxy connection attempt: the error and cancellation
 * state handled by AsyncCompletedEventArgs, with no user state, plus the resulting TcpClient.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;

namespace Com.Jalsarix.Core
{
    public class CreateConnectionAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        private TcpClient _proxyConnection;

        public CreateConnectionAsyncCompletedEventArgs(Exception error, bool cancelled, TcpClient proxyConnection)
            : base(error, cancelled, null)
        {
            this._proxyConnection = proxyConnection;
        }

        public TcpClient ProxyConnection { get { return this._proxyConnection; } }
    }
}
