// Stand-in for Windows-only System.DirectoryServices (ADSI): the members of DirectoryEntry that
// the library calls, working over System.DirectoryServices.Protocols. A path is
// LDAP://host[:port][/DN], a '/' inside the DN escaped as '\/'; a path without a DN stands for
// the server's default naming context. Like ADSI it binds on first use, and a failed bind or a
// missing entry throws a COMException.
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0
    }

    public class DirectoryEntry : IDisposable
    {
        private const string Prefix = "LDAP://";
        private readonly string _server;
        private readonly string _username;
        private readonly string _password;
        private string _dn;
        private LdapConnection _connection;
        private Subschema _subschema;
        private PropertyCollection _properties;
        private readonly object _nativeObject;

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Path = path;
            _username = username;
            _password = password;
            AuthenticationType = authenticationType;

            string rest = path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? path.Substring(Prefix.Length) : path;
            int slash = rest.IndexOf('/');
            _server = slash < 0 ? rest : rest.Substring(0, slash);
            _dn = slash < 0 || slash == rest.Length - 1 ? null : rest.Substring(slash + 1).Replace("\\/", "/");
        }

        /// <summary>
        /// A schema class entry, whose native object lists the class's attributes.
        /// </summary>
        private DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType, object nativeObject)
            : this(path, username, password, authenticationType)
        {
            _nativeObject = nativeObject;
        }

        public string Path { get; private set; }

        public AuthenticationTypes AuthenticationType { get; private set; }

        /// <summary>
        /// The first RDN of the entry's DN, e.g. "ou=People" for ou=People,dc=example,dc=test.
        /// </summary>
        public string Name
        {
            get
            {
                string dn = DistinguishedName;
                int comma = dn.IndexOf(',');
                while (comma > 0 && dn[comma - 1] == '\\')
                {
                    comma = dn.IndexOf(',', comma + 1);
                }
                return comma < 0 ? dn : dn.Substring(0, comma);
            }
        }

        public PropertyCollection Properties
        {
            get { return _properties ?? (_properties = new PropertyCollection(this)); }
        }

        /// <summary>
        /// The entry's structural object class: structuralObjectClass where the server gives it,
        /// else the last objectClass value.
        /// </summary>
        public string SchemaClassName
        {
            get
            {
                SearchResultEntry entry = Read("structuralObjectClass", "objectClass");
                string[] classes = LdapServer.GetStrings(entry, "structuralObjectClass");
                if (classes.Length == 0)
                {
                    classes = LdapServer.GetStrings(entry, "objectClass");
                }
                return classes.Length == 0 ? null : classes[classes.Length - 1];
            }
        }

        /// <summary>
        /// The schema entry of the entry's class.
        /// </summary>
        public DirectoryEntry SchemaEntry
        {
            get
            {
                string className = SchemaClassName;
                return new DirectoryEntry(Prefix + _server + "/schema/" + className, _username, _password, AuthenticationType,
                    new SchemaClass(GetSubschema(), className));
            }
        }

        public object NativeObject
        {
            get { return _nativeObject; }
        }

        internal string Server
        {
            get { return _server; }
        }

        internal string Username
        {
            get { return _username; }
        }

        internal string Password
        {
            get { return _password; }
        }

        internal string DistinguishedName
        {
            get
            {
                if (_dn == null)
                {
                    _dn = LdapServer.GetDefaultNamingContext(Connection) ?? string.Empty;
                }
                return _dn;
            }
        }

        internal LdapConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    try
                    {
                        _connection = LdapServer.Connect(_server, _username, _password);
                    }
                    catch (LdapException e)
                    {
                        throw LdapServer.ToComException(e);
                    }
                }
                return _connection;
            }
        }

        internal Subschema GetSubschema()
        {
            return _subschema ?? (_subschema = new Subschema(Connection));
        }

        /// <summary>
        /// Reads the entry with the given attributes; a missing entry throws a COMException.
        /// </summary>
        internal SearchResultEntry Read(params string[] attributes)
        {
            SearchResultEntry entry;
            try
            {
                entry = LdapServer.ReadEntry(Connection, DistinguishedName, attributes);
            }
            catch (LdapException e)
            {
                throw LdapServer.ToComException(e);
            }
            if (entry == null)
            {
                throw new COMException("There is no such object on the server: " + DistinguishedName, LdapServer.NoSuchObject);
            }
            return entry;
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// The native object of a schema class entry: its MAY and MUST attributes, those of its
        /// superclasses included.
        /// </summary>
        public class SchemaClass
        {
            internal SchemaClass(Subschema subschema, string className)
            {
                OptionalProperties = subschema.GetAttributes(className, false);
                MandatoryProperties = subschema.GetAttributes(className, true);
            }

            public string[] OptionalProperties { get; private set; }
            public string[] MandatoryProperties { get; private set; }
        }
    }

    /// <summary>
    /// The properties of a DirectoryEntry, read from the server on first use of each name.
    /// </summary>
    public class PropertyCollection
    {
        private readonly DirectoryEntry _entry;
        private readonly Dictionary<string, PropertyValueCollection> _values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(DirectoryEntry entry)
        {
            _entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                if (!_values.TryGetValue(propertyName, out values))
                {
                    var converted = new List<object>();
                    DirectoryAttribute attribute = LdapServer.Find(_entry.Read(propertyName), propertyName);
                    if (attribute != null)
                    {
                        Subschema subschema = _entry.GetSubschema();
                        foreach (byte[] raw in attribute.GetValues(typeof(byte[])))
                        {
                            converted.Add(subschema.ConvertValue(propertyName, raw));
                        }
                    }
                    values = new PropertyValueCollection(converted);
                    _values[propertyName] = values;
                }
                return values;
            }
        }
    }

    /// <summary>
    /// The values of one property, typed by the attribute's syntax.
    /// </summary>
    public class PropertyValueCollection
    {
        private readonly List<object> _values;

        internal PropertyValueCollection(List<object> values)
        {
            _values = values;
        }

        public int Count
        {
            get { return _values.Count; }
        }

        public object this[int index]
        {
            get { return _values[index]; }
        }

        /// <summary>
        /// Null, the single value, or all of them.
        /// </summary>
        public object Value
        {
            get { return _values.Count == 0 ? null : _values.Count == 1 ? _values[0] : _values.ToArray(); }
        }
    }
}
