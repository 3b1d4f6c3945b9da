/*
 * Signals that a connection through a proxy failed or was refused, carrying only a message.
 */
using System;

namespace Com.Jalsarix.Core.Impl.Proxy
{
    public class ProxyException : Exception
    {
        public ProxyException(string message) : base(message)
        {
        }
    }
}
