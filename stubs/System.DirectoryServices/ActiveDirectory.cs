// Stand-in for Windows-only System.DirectoryServices.ActiveDirectory: the domain controller
// locator, the current domain and the schema reader that the library calls. A domain's DNS name
// that resolves is taken as its own controller, as a domain's name resolves to its controllers;
// the schema is read over LDAP from the subschema of the server that the context names. This
// machine is joined to no domain.
using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain,
        DirectoryServer
    }

    [Flags]
    public enum LocatorOptions
    {
        ForceRediscovery = 1
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name)
            : this(contextType, name, null, null)
        {
        }

        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Name = name;
            UserName = username;
            Password = password;
        }

        public string Name { get; private set; }
        internal string UserName { get; private set; }
        internal string Password { get; private set; }
    }

    public class DomainController : IDisposable
    {
        private DomainController(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The domain's DNS name when that name resolves, else
        /// ActiveDirectoryObjectNotFoundException.
        /// </summary>
        public static DomainController FindOne(DirectoryContext context, LocatorOptions flag)
        {
            try
            {
                if (!string.IsNullOrEmpty(context.Name) && Dns.GetHostAddresses(context.Name).Length > 0)
                {
                    return new DomainController(context.Name);
                }
            }
            catch (SocketException)
            {
            }
            throw new ActiveDirectoryObjectNotFoundException("A domain controller could not be found for domain '" + context.Name + "'.");
        }

        /// <summary>
        /// Nothing to release: the stand-in holds no connection.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Domain
    {
        private Domain(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The domain of the logged-on user, from the USERDNSDOMAIN variable that a domain logon
        /// sets.
        /// </summary>
        public static Domain GetCurrentDomain()
        {
            string name = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (string.IsNullOrEmpty(name))
            {
                throw new ActiveDirectoryObjectNotFoundException("The current user is not logged on to a domain.");
            }
            return new Domain(name);
        }

        public static Domain GetComputerDomain()
        {
            throw new ActiveDirectoryObjectNotFoundException("The local computer is not joined to a domain.");
        }
    }

    public class ActiveDirectorySchemaProperty
    {
        internal ActiveDirectorySchemaProperty(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ActiveDirectorySchemaClass : IDisposable
    {
        private readonly string[] _properties;

        private ActiveDirectorySchemaClass(string[] properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// Reads the class from the subschema of the server that context.Name names; an unknown
        /// class throws ActiveDirectoryObjectNotFoundException.
        /// </summary>
        public static ActiveDirectorySchemaClass FindByName(DirectoryContext context, string ldapDisplayName)
        {
            LdapConnection connection;
            try
            {
                connection = LdapServer.Connect(context.Name, context.UserName, context.Password);
            }
            catch (LdapException e)
            {
                throw new ActiveDirectoryOperationException(e.Message, e, e.ErrorCode == 49 ? LdapServer.LogonFailure : e.ErrorCode);
            }

            using (connection)
            {
                var subschema = new Subschema(connection);
                if (!subschema.HasClass(ldapDisplayName))
                {
                    throw new ActiveDirectoryObjectNotFoundException("The schema class '" + ldapDisplayName + "' does not exist.");
                }
                return new ActiveDirectorySchemaClass(subschema.GetAttributes(ldapDisplayName, true)
                    .Concat(subschema.GetAttributes(ldapDisplayName, false)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            }
        }

        /// <summary>
        /// The MUST and MAY attributes of the class and of its superclasses.
        /// </summary>
        public ActiveDirectorySchemaProperty[] GetAllProperties()
        {
            return _properties.Select(name => new ActiveDirectorySchemaProperty(name)).ToArray();
        }

        /// <summary>
        /// Nothing to release: FindByName closes its connection once the class is read.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException(string message, Exception inner, int errorCode)
            : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }
}
