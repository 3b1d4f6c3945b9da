/*
 * Exceptions for smart card failures, built on ProtocolException; the exception-only constructor
 * passes an empty message.
 */
using System;
using Com.Jalsarix.Core;
using Com.Jalsarix.SmartCard;

namespace Com.Jalsarix.SmartCard {

    public class SmartCardException : ProtocolException {
        public SmartCardException(Exception e) : base("", e) {}
        public SmartCardException(String message) : base(message) {}

    }

    /// <summary>
    /// Its constructors are internal, so only this assembly can raise it.
    /// </summary>
    public class SmartCardIncompatibleProtoException : SmartCardException
    {
        internal SmartCardIncompatibleProtoException(Exception e) : base(e) { }
        internal SmartCardIncompatibleProtoException(String message) : base(message) { }
    }
}
