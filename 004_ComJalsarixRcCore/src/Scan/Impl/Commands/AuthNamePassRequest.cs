/*
 * Client command carrying a user name and password. Accept routes it to HandleAuthNamePassRequest,
 * which writes it as an AUTH_REQUEST only when the protocol state allows one.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Commands
{
    using Com.Jalsarix.RcCore.Scan.Impl.Rsp;

    internal class AuthNamePassRequest : SupportsVisitor<CommandVisitorV01_00>
    {
        public string UserName { get; private set; }

        public string Password { get; private set; }

        public AuthNamePassRequest(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public void Accept(CommandVisitorV01_00 visitor)
        {
            visitor.HandleAuthNamePassRequest(this);
        }
    }
}
