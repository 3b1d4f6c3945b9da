using System;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    /// <summary>
    /// This is the second part of the visitor-pattern which contains the
    /// Double-dispatch. The first part is the Visitor.
    /// Each Class implementing this interface is responsible to provide a route to an appropriate
    /// method in the client-Command Visitor. It is done by providing an accept-method. 
    /// (Convention: Every other type is forbidden because it must satisfy the open close principle according
    /// to the S.O.L.I.D principles) 
    /// </summary>
    interface SupportsVisitor<T>
    {
        /// <summary>
        /// Use this method to call back the visitor with armed with the specialized parameters for the process the answer/command.
        /// </summary>
        /// <param name="visitor">
        /// can throw an IllegalArgumentException if no class has been set as already as parameter or other unexpected behaviour occurs  </param>
        void Accept(T visitor);
    }
}
