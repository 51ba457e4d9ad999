// Part of the stand-in for Windows-only System.DirectoryServices: the server's subschema, read
// over LDAP, for typing attribute values and listing the attributes of a class.
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// Reads the attributeTypes and objectClasses of the subschema entry that the root DSE names
    /// (cn=Subschema when it names none) and turns each definition into a map from keyword to
    /// values, filed under each of its NAMEs, with the first definition of a name kept.
    /// GetAttributes walks SUP links breadth-first, skipping classes already seen, and GetSyntax
    /// follows SUP for at most ten levels. Values of any syntax other than the generalized time,
    /// octet string and integer ones come back as strings, whereas ADSI also types other syntaxes,
    /// such as Boolean values as bool.
    /// </summary>
    internal class Subschema
    {
        private const string GeneralizedTimeSyntax = "1.3.6.1.4.1.1466.115.121.1.24";
        private const string OctetStringSyntax = "1.3.6.1.4.1.1466.115.121.1.40";
        private const string IntegerSyntax = "1.3.6.1.4.1.1466.115.121.1.27";
        private static readonly string[] Flags = { "OBSOLETE", "SINGLE-VALUE", "COLLECTIVE", "NO-USER-MODIFICATION", "ABSTRACT", "STRUCTURAL", "AUXILIARY" };

        private readonly Dictionary<string, Dictionary<string, List<string>>> _attributeTypes = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Dictionary<string, List<string>>> _objectClasses = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the subschema entry that the root DSE names.
        /// </summary>
        internal Subschema(LdapConnection connection)
        {
            string dn = LdapServer.GetStrings(LdapServer.ReadEntry(connection, string.Empty, "subschemaSubentry"), "subschemaSubentry").FirstOrDefault() ?? "cn=Subschema";
            SearchResultEntry entry = LdapServer.ReadEntry(connection, dn, "attributeTypes", "objectClasses");
            Load(LdapServer.GetStrings(entry, "attributeTypes"), _attributeTypes);
            Load(LdapServer.GetStrings(entry, "objectClasses"), _objectClasses);
        }

        internal bool HasClass(string className)
        {
            return _objectClasses.ContainsKey(className);
        }

        /// <summary>
        /// The MUST (mandatory) or MAY attributes of the class and of its superclasses.
        /// </summary>
        internal string[] GetAttributes(string className, bool mandatory)
        {
            var attributes = new List<string>();
            var pending = new Queue<string>(new[] { className });
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.Count > 0)
            {
                Dictionary<string, List<string>> definition;
                string current = pending.Dequeue();
                if (!seen.Add(current) || !_objectClasses.TryGetValue(current, out definition))
                {
                    continue;
                }
                attributes.AddRange(Field(definition, mandatory ? "MUST" : "MAY").Where(name => !attributes.Contains(name, StringComparer.OrdinalIgnoreCase)));
                foreach (string superior in Field(definition, "SUP"))
                {
                    pending.Enqueue(superior);
                }
            }
            return attributes.ToArray();
        }

        /// <summary>
        /// Turns a raw value into the type that ADSI gives for the attribute's syntax: DateTime,
        /// byte[], int, else string.
        /// </summary>
        internal object ConvertValue(string attributeName, byte[] raw)
        {
            string text = System.Text.Encoding.UTF8.GetString(raw);
            switch (GetSyntax(attributeName))
            {
                case GeneralizedTimeSyntax:
                    return DateTime.ParseExact(text, new[] { "yyyyMMddHHmmssZ", "yyyyMMddHHmmss.FFFFFFFZ" },
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case OctetStringSyntax:
                    return raw;
                case IntegerSyntax:
                    return int.Parse(text, CultureInfo.InvariantCulture);
                default:
                    return text;
            }
        }

        private string GetSyntax(string attributeName)
        {
            Dictionary<string, List<string>> definition;
            for (int depth = 0; depth < 10 && _attributeTypes.TryGetValue(attributeName, out definition); depth++)
            {
                string syntax = Field(definition, "SYNTAX").FirstOrDefault();
                if (syntax != null)
                {
                    return Regex.Replace(syntax, @"\{.*\}$", string.Empty);
                }
                attributeName = Field(definition, "SUP").FirstOrDefault() ?? string.Empty;
            }
            return null;
        }

        private static List<string> Field(Dictionary<string, List<string>> definition, string keyword)
        {
            List<string> values;
            return definition.TryGetValue(keyword, out values) ? values : new List<string>();
        }

        /// <summary>
        /// Parses RFC 4512 definitions such as ( 2.5.6.6 NAME 'person' SUP top STRUCTURAL
        /// MUST ( sn $ cn ) MAY description ) into keyword → values, filed under each NAME.
        /// </summary>
        private static void Load(IEnumerable<string> definitions, Dictionary<string, Dictionary<string, List<string>>> target)
        {
            foreach (string text in definitions)
            {
                List<string> tokens = Regex.Matches(text, @"'[^']*'|[()$]|[^\s()$']+").Cast<Match>().Select(m => m.Value).ToList();
                var definition = new Dictionary<string, List<string>>();
                for (int index = 2; index < tokens.Count - 1; index++)
                {
                    string keyword = tokens[index];
                    var values = new List<string>();
                    if (!Flags.Contains(keyword))
                    {
                        if (tokens[++index] == "(")
                        {
                            while (tokens[++index] != ")")
                            {
                                if (tokens[index] != "$")
                                {
                                    values.Add(tokens[index].Trim('\''));
                                }
                            }
                        }
                        else
                        {
                            values.Add(tokens[index].Trim('\''));
                        }
                    }
                    definition[keyword] = values;
                }
                foreach (string name in Field(definition, "NAME"))
                {
                    if (!target.ContainsKey(name))
                    {
                        target[name] = definition;
                    }
                }
            }
        }
    }
}
