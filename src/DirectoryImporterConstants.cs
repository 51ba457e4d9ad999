/*
 * Holds the shared literals of the directory importer: LDAP filter fragments and formats,
 * directory attribute and schema class names, defaults for port, page size and paths, record table
 * and column identifiers, and message resource ids. Most members are compile-time constants, but
 * the first five strings are public static fields, so any code can reassign them at run time.
 */
using System.Reflection;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryImporterConstants
    {
        /// <summary>
        /// The same {0} slot appears twice, so one formatted timestamp selects entries either
        /// modified or created at or after that moment.
        /// </summary>
        public static string IncrementalImportClauseFormat = "(|(modifyTimeStamp>={0})(createTimeStamp>={0}))";
        public static string DomainNameValue = "Domain Name";
        /// <summary>
        /// Token strings that mark spots inside filter text; they are kept as plain values here and
        /// nothing in this class substitutes them.
        /// </summary>
        public static string IncrementalClauseMarker = "{Incremental}";
        public static string PrimaryGroupClauseMarker = "{PrimaryGroup}";
        public static string RecentlyModifiedItem = "$$$RecentlyModifiedItem$$$";
        public const string DefaultLDAPUserObjectClass = "inetOrgPerson";
        public const string DefaultADUserObjectClass = "user";
        public const string DefaultADUserObjectCategory = "person";
        public const string DefaultLocationPrefix = "LDAP://";
        public const string DefaultLDAPFilter = "objectclass=*";
        public const string PrefixSeparator = "://";
        /// <summary>
        /// Gives year, month, day, hour, minute and second as fourteen digits, then the fixed
        /// trailing characters; it is applied with the culture named below.
        /// </summary>
        public const string IncrementalImportTimestampFormat = "yyyyMMddHHmmss.0Z";
        public const string DefaultTimeCultureName = "en-US"; //the LDAP query for incremental queries uses US time format.

        //LDAP Object / Directory Object Attribute Names
        public const string PropertyNameDistinguishedName = "distinguishedName";
        public const string PropertyNameHighestCommittedUSN = "highestCommittedUSN";
        public const string PropertyNameObjectClass = "objectClass";
        public const string PropertyNameObjectCategory = "objectCategory";
        public const string PropertyNameSchemaClasses = "objectClasses";
        public const string PropertyNameObjectName = "cn";
        /// <summary>
        /// A path suffix for reaching the root entry of a server rather than an attribute name, so
        /// it begins with a slash.
        /// </summary>
        public const string PropertyNameRootDSE = "/RootDSE";
        public const string PropertyNameSID = "objectSid";
        public const string PropertyNameUserAccountControl = "userAccountControl";
        public const string PropertyNameSubSchemaSubentry = "subSchemaSubEntry";
        public const string PropertyNameSAMAccountName = "sAMAccountName";
        public const string PropertyNameMember = "member";
        public const string PropertyNameUniqueMember = "uniqueMember";

        //LDAP Schema Class Names
        public const string SchemaDN1 = "cn=schema";
        public const string SchemaDN2 = "cn=subschema";
        public const string ObjectClassBuiltinDomain = "builtindomain";
        public const string ObjectClassComputer = "computer";
        public const string ObjectClassContainer = "container";
        public const string ObjectClassDomain = "domaindns";
        public const string ObjectClassGroup = "group";
        public const string ObjectClassGroupOfNames = "groupOfNames";
        public const string ObjectClassOU = "organizationalunit";
        public const string ObjectClassShare = "share";
        public const string ObjectClassUser = "user";
        public const string ObjectClassMember = "member";

        //LDAP Object / Directory Object Attribute Names
        public const string PropertyNameADModifyTimeStamp = "whenchanged";
        public const string PropertyNameADCreateTimeStamp = "whencreated";
        public const int DefaultLDAPPort = 389;
        /// <summary>
        /// Number of entries requested per page when results are paged.
        /// </summary>
        public const int DefaultPageSize = 1000;
        public const int MaxTextMessageLength = 160;
        public const int MinimumMonitorCycleSleepMinutesValue = 1;
        /// <summary>
        /// Identifiers whose names mark them as table, column and property names for technician and
        /// user records.
        /// </summary>
        public const string TechnicianTable = "STAF";
        public const string UserTable = "TIUSER";
        public const string DepartmentColumn = "DEPT";
        public const string EscalateToColumn = "ESCALATETO";
        public const string NameColumn = "NAME";
        public const string FullNameColumn = "FULLNAME";
        public const string LocationColumn = "LOCATION";
        public const string UserDef1Column = "USERDEF_1";
        public const string UserDef2Column = "USERDEF_2";
        public const string LoginProperty = "LOGIN";
        public const string PasswordProperty = "PASSWORD";
        public const string MustChangePasswordProperty = "MustChangePassword";
        public const string CannotChangePasswordProperty = "CannotChangePassword";
        public const string NTAccountProperty = "NTACCOUNT";
        public const string RateColumn = "RATE";
        public const string SidProperty = "SID";
        public const string TitleColumn = "TITLE";
        public const string EmployeeIdColumn = "EMPLOYEE_ID";
        public const string IdColumn = "ID";
        public const string LockIdentifier = "EntityImporter";

        /// <summary>
        /// Wraps a column and value pair in bars, so "NAME" and "abc" give "|NAME='abc'|".
        /// </summary>
        public const string EntityKeyFormat = "|{0}='{1}'|";
        /// <summary>
        /// Matches instance members of every visibility but leaves static members out.
        /// </summary>
        public const BindingFlags PropertyBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Numeric ids of localized login test messages and captions, looked up elsewhere by
        /// number.
        /// </summary>
        public const int LoginTestSucceededMessageId = 7078;
        public const int LoginTestSucceededCaptionId = 7077;
        public const int LoginTestServerConnectionFailedMessageId = 7080;
        public const int LoginTestFailedBadUserClassMessageId = 7081;
        public const int LoginTestAuthenticationFailedMessageId = 7082;
        public const int LoginTestAnonymousAuthenticationFailedMessageId = 7083;
        public const int LoginTestBadDomainNameMessageId = 7084;
        public const int LoginTestInvalidUsernameFormatMessageId = 7085;
        public const int LoginTestBadServerPathMessageId = 7086;

        /// <summary>
        /// Another numeric message id, this one for the progress text shown while object class
        /// metadata loads.
        /// </summary>
        public const int LoadingObjectClassesMetadataId = 7109; 

    }
}
