// Stands in for System.DirectoryServices.AccountManagement (Active Directory principals), which Mono lacks and no
// directory can be had for here: a PrincipalContext can never be opened, it fails as when the directory server
// cannot be contacted. Only the types and members that src/ calls (Mapping/TfsIdentityCaster.cs).
namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// Besides the constructor, ValidateCredentials, GetUnderlyingObject and both FindByIdentity
    /// overloads throw PrincipalServerDownException here too, whereas the real FindByIdentity
    /// returns the matching user or null, so callers only ever reach their server-down handling.
    /// </summary>
    public enum ContextType
    {
        Domain = 1
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        UserPrincipalName = 2
    }

    public class PrincipalException : SystemException
    {
        public PrincipalException(string message) : base(message)
        {
        }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        internal const string ServerDownMessage = "The server could not be contacted.";

        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            throw new PrincipalServerDownException(ServerDownMessage);
        }

        public bool ValidateCredentials(string userName, string password)
        {
            throw new PrincipalServerDownException(ServerDownMessage);
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        public string SamAccountName { get; }

        public object GetUnderlyingObject()
        {
            throw new PrincipalServerDownException(PrincipalContext.ServerDownMessage);
        }

        public void Dispose()
        {
        }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
        public bool? Enabled { get; }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        private UserPrincipal()
        {
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            throw new PrincipalServerDownException(PrincipalContext.ServerDownMessage);
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            throw new PrincipalServerDownException(PrincipalContext.ServerDownMessage);
        }
    }
}
