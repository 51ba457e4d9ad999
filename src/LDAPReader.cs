using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Text;
using System.Threading;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;

using SearchScope = System.DirectoryServices.Protocols.SearchScope;

namespace TrackIt.Core.DirectoryImporter
{
    /// <summary>
    /// Builds an object tree using LDAP.
    /// </summary>
    public class LDAPReader : DirectoryReaderBase, IAsyncSearchConsumer
    {
        /// <summary>
        /// Number of entries requested per page of the asynchronous paged search.
        /// </summary>
        private const int PageSize = 50;
        private const string TopPersonClassNameUpper = "Person";
        private const string TopPersonClassNameLower = "person";

        /// <summary>
        /// One object class definition from the schema's objectClasses attribute, parsed from its
        /// space-separated token form.
        /// </summary>
        private class DirectorySchemaEntry
        {
            private const string ClassNameParam = "NAME";
            private const string ParentClassNameParam = "SUP";
            private const string RequiredAttributesParam = "MUST";
            private const string OptionalAttributesParam = "MAY";

            public string Id { get; private set; }
            public string Name { get; private set; }
            public string Superior { get; private set; }
            public StringList RequiredAttributes { get; private set; }
            public StringList OptionalAttributes { get; private set; }
            public List<DirectorySchemaEntry> Children { get; private set; }

            public DirectorySchemaEntry Parent { get; set; }

            public DirectorySchemaEntry(string entryDefinition)
            {
                Parse(entryDefinition);
                Parent = null;
                Children = new List<DirectorySchemaEntry>();
            }

            private void Parse(string definition)
            {
                // Strips the outer parentheses and spaces, then splits on single spaces. Empty
                // tokens from repeated spaces are skipped in the loop below.
                string[] attributesList = definition.Trim(new char[] { ')', '(' }).Trim(new char[] { ' ' }).Split(' ');

                Id = attributesList[0];
                for (int index = 1; index < attributesList.Length; index++)
                {
                    string token = attributesList[index].Trim();

                    if (!string.IsNullOrEmpty(token))
                    {
                        switch (token)
                        {
                            case ClassNameParam:
                                // Removes the quotes around the name, so 'person' becomes person.
                                Name = attributesList[index + 1].Trim(new char[] { ' ', '\'' });
                                index++;
                                break;

                            case ParentClassNameParam:
                                Superior = attributesList[index + 1].Trim(new char[] { ' ' });
                                index++;
                                break;

                            case RequiredAttributesParam:
                                RequiredAttributes = ParseAttributes(attributesList, index + 1);
                                // Skips the parenthesised list. For "MUST ( cn $ sn )", two names
                                // span five tokens, "(", cn, "$", sn, ")", which is 2*2+1. The
                                // index lands on ")", and the loop increment moves past it. A
                                // single name without parentheses, as in "MUST cn", is one token.
                                index += RequiredAttributes.Count == 0 || attributesList[index + 1] == "(" ? RequiredAttributes.Count * 2 + 1 : 1;
                                break;

                            case OptionalAttributesParam:
                                OptionalAttributes = ParseAttributes(attributesList, index + 1);
                                index += OptionalAttributes.Count == 0 || attributesList[index + 1] == "(" ? OptionalAttributes.Count * 2 + 1 : 1;
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Collects names starting at the given token until a ")" token. "(" and "$" are
            /// separators only; any parentheses stuck to a name are trimmed off. A list that does
            /// not start with "(" is a single name.
            /// </summary>
            private StringList ParseAttributes(string[] attributesList, int index)
            {
                StringList attributes = new StringList();
                bool isSingleName = index < attributesList.Length && attributesList[index] != "(";

                bool foundEndOfAttribute = false;
                while (!foundEndOfAttribute && index < attributesList.Length)
                {
                    string nextAttributeName = attributesList[index++].Trim();
                    if (!ValueUtility.IsEmptyOrNullString(nextAttributeName))
                    {
                        switch (nextAttributeName)
                        {
                            case "(":
                            case "$":
                                {
                                    // do nothing
                                }
                                break;

                            case ")":
                                {
                                    foundEndOfAttribute = true;
                                }
                                break;

                            default:
                                {
                                    attributes.Add(nextAttributeName.Trim(new char[] { '(', ')' }));
                                    foundEndOfAttribute = isSingleName;
                                }
                                break;
                        }
                    }
                }

                return attributes;
            }
        }

        #region Declarations
        /// <summary>
        /// Countof entries that are found during an LDAP search.
        /// </summary>
        int _count;

        /// <summary>
        /// Holds the cookie that shall signify the starting id used to retrieve all entries
        /// that have been changed since the last incremental import.
        /// </summary>
        protected string _nextIncrementalImportCookie;

        private LdapConnection _connection;
        /// <summary>
        /// Auto-reset, so each Set releases exactly one wait and the next item's wait starts
        /// blocked again.
        /// </summary>
        private readonly AutoResetEvent _waitHandle = new AutoResetEvent(false);
        #endregion Declarations

        #region Ctors
        /// <summary>
        /// Create a new LDAP tree reader with <code>objectClass=*</code> as the 
        /// default filter.
        /// </summary>
        /// <param name="directoryLocation">Directory from which to create object tree.</param>
        public LDAPReader(DirectoryLocation directoryLocation)
            : base(directoryLocation)
        {
        }

        /// <summary>
        /// Create a new LDAP tree reader using the specified filter.
        /// </summary>
        /// <param name="directoryLocation">Directory from which to create object tree.</param>
        /// <param name="filter">LDAP filter to be used when querying the directory.</param>
        public LDAPReader(DirectoryLocation directoryLocation, string filter)
            : base(directoryLocation, filter)
        {
        }
        #endregion Ctors

        #region IDisposable Members
        public override void Dispose()
        {
            base.Dispose();
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }
        #endregion IDisposable Members

        protected override void PreImportTask()
        {
            base.PreImportTask();

            // The cookie starts from the stored value. UpdateIncrementalCookie then only moves it
            // forward as newer entries are seen.
            if (DirectoryLocation.IncrementalImport)
            {
                // At the start of an incremental import,
                // store the value of the last date saved.
                // The same import need not overwrite the lastIncrementalImportDate
                _nextIncrementalImportCookie = DirectoryLocation.IncrementalImportCookie;
            }
        }

        #region Import methods.
        // <summary>
        /// Starts the import process.  NOTE: Any client can hook the 
        /// SynchronizeOne event to get notified when each item is 
        /// processed.  
        /// <para>
        /// If the client hooks this event, not only the process of the next
        /// item continues BUT also this event is raised once for each result
        /// encountered during the search.
        /// </para>
        /// <para>
        /// (NOTE: When attached to this event, the Results collection maintained
        /// after the search would be EMPTY since we do not know what will be
        /// in the collection before the search happens and a future asynchronous
        /// search result is encountered causing the first event to fire.)
        /// </para>
        /// </summary>
        protected override void ImportCore()
        {
            ImportItemCollection items = DirectoryLocation.Items;
            if (items != null && items.Count > 0)
            {
                // Items are searched one at a time in sorted order. A failure on one item is
                // logged, and the rest still run.
                items.Sort();
                foreach (ImportItem item in items)
                {
                    try
                    {
                        BeginAsyncSearch(item);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Importing {0} from {1}", item.ItemType, item.FullPath);
                    }
                }
            }
            else
            {
                Log.Warn("No import items configured for location {0}",
                    DirectoryLocation.Location);
            }
        }

        protected override void PostImportTask()
        {
            base.PostImportTask();

            // Runs after all item searches, so the saved cookie reflects the newest change seen
            // across every item.
            StoreNextIncrementalImportCookie();
        }

        private void BeginAsyncSearch(ImportItem item)
        {
            // The counter is reset for each item, so after the wait it holds only this item's
            // converted entries.
            _count = 0;
            using (DirectorySearchHelper searchHelper = new DirectorySearchHelper(this, GetSearchScope(item), true))
            {
                DirectoryImporterConfigurationManager configurationManager = new DirectoryImporterConfigurationManager();
                int timeout = configurationManager.ImportConfiguration.ImportSettings.ImportTimeoutMinutes;

                searchHelper.BeginSearch(GetSearchBase(item), GetFilter(item), PageSize, new DirectoryAsyncSearchInfo(item), null);
                // The timeout is configured in minutes and converted to milliseconds, for example
                // 5 minutes gives 300000. The wait ends when OnSearchCompleted signals or the
                // timeout expires, and then the next item starts either way.
                _waitHandle.WaitOne(timeout * 60 * 1000);
            }
        }

        private string GetFilter(ImportItem item)
        {
            return DirectorySearchHelper.BuildFilter(CalculateItemFilter(item), DirectoryLocation,
                DirectoryImporterConstants.IncrementalImportClauseFormat);
        }

        /// <summary>
        /// Calculate a filter 
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public virtual string CalculateItemFilter(ImportItem item)
        {
            return Filter;
        }
        #endregion Import methods.

        #region ProcessResult
        /// <summary>
        /// Used when importing a group.  This method creates a recursive collection of import items
        /// to return those users and group specified in the member/uniqueMember property of the group
        /// we are retrieving.
        /// </summary>
        /// <param name="currentImportItem">The current import item being processed.</param>
        /// <param name="result">The result returned from the query.</param>
        /// <returns>Additional recursive items to retrieve.</returns>
        protected virtual ImportItemCollection ProcessSearchResultAsRecursiveGroup(ImportItem currentImportItem, DirectoryAsyncSearchResult result)
        {
            ImportItemCollection recursiveItems = new ImportItemCollection();

            recursiveItems.AddRange(GetAllGroupMembers(currentImportItem, result, DirectoryImporterConstants.PropertyNameMember));
            recursiveItems.AddRange(GetAllGroupMembers(currentImportItem, result, DirectoryImporterConstants.PropertyNameUniqueMember));
            return recursiveItems;
        }

        private ImportItemCollection GetAllGroupMembers(ImportItem currentImportItem, DirectoryAsyncSearchResult result, string propertyName)
        {
            ImportItemCollection items = new ImportItemCollection();

            DirectoryAttribute memberAttribute = result.SearchResultEntry.Attributes[propertyName];
            if (memberAttribute != null && memberAttribute.Count > 0)
            {
                foreach (object attributeValue in memberAttribute)
                {
                    string path = GetAttributeValueString(attributeValue);
                    if (ValueUtility.IsNotEmptyOrNullString(path))
                    {
                        ImportItem recursiveItem = BuildRecursiveItem(currentImportItem, path);
                        items.Add(recursiveItem);
                    }
                }
            }

            return items;
        }

        protected ImportItem BuildRecursiveItem(ImportItem currentItem, string path)
        {
            ImportItem importItem = currentItem.Clone() as ImportItem;

            // DN of the member appended by the root of the directory.
            importItem.Name = path;
            string fullPath = string.Format("{0}{1}/{2}", DirectoryImporterConstants.DefaultLocationPrefix,
                                                          DirectorySearchHelper.GetRootPath(currentItem.FullPath),
                                                          path);
            importItem.FullPath = fullPath;
            try
            {
                using DirectoryEntry entry = DirectorySearchHelper.GetDirectoryEntry(fullPath,
                                                                                     DirectoryLocation.UserName,
                                                                                     DirectoryLocation.DecryptedPassword);
                // Any class other than the configured user class, compared case-insensitively, is
                // treated as a group.
                importItem.ObjectClass = string.Equals(entry.SchemaClassName, DirectoryLocation.GetUserObjectClass(),
                                                       StringComparison.InvariantCultureIgnoreCase)
                                                    ? DirectoryObjectClass.User
                                                    : DirectoryObjectClass.Group;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Trying to get object class for '{0}'. Will try to process it as a user.", fullPath);

                // Do not insert any logic that makes this a 
                // do while(we could end up in infinite loop).
                // (Especially since it is a recursive import.)
                importItem.ObjectClass = DirectoryObjectClass.User;
            }

            return importItem;
        }

        /// <summary>
        /// Processes each user result item found in the search.  It returns true if the
        /// result being checked is for a user object (you can ignore the recursive
        /// items in this case).
        /// </summary>
        /// <param name="currentImportItem">The current item being processed.</param>
        /// <param name="result">The result being checked.</param>
        /// <param name="recursiveItems">The result is some additional items are expected.</param>
        /// <returns>True if this result is part of the result set we are looking for.</returns>
        public virtual bool IncludeSearchResult(ImportItem currentImportItem, DirectoryAsyncSearchResult result, out ImportItemCollection recursiveItems)
        {
            // We need to keep track of all the itemsforThe most Last
            // updated entry found to retrieve those items, including
            // deletes.
            bool isUser = IsResultUser(result);
            // Users yield no further items. Anything else is treated as a group whose member and
            // uniqueMember values become new items.
            if (isUser)
            {
                recursiveItems = new ImportItemCollection();
            }
            else
            {
                // We're dealing with a group here, defer processing it.
                recursiveItems = ProcessSearchResultAsRecursiveGroup(currentImportItem, result);
                // If a user is found as being part of a group that is part of the
                // current search criteria, we want to process that item.
            }

            return isUser;
        }

        /// <summary>
        /// Calculates an incremental UpdateDate.  This method processes any entry
        /// being encountered including deletes, modifications and creations.
        /// <para>
        /// To find out what type of information is being processed, this method
        /// checks the objectclass property of the entry being checked to see if it
        /// falls into the default userobjectclass for the directory.  The caller
        /// can check the result of this function call along with the entry type
        /// to determine further processing.
        /// </para>
        /// <para>
        /// If the entry being checked is a group, this method checks to see if any
        /// user should be included based on their objectclass, adding those users
        /// to the recursive import item collection.
        /// </para>
        /// </summary>
        /// <param name="result">The result being checked.</param>
        /// <returns>True if it is a user being processed.</returns>
        protected virtual bool IsResultUser(DirectoryAsyncSearchResult result)
        {
            // Every result advances the cookie, whether it is a user or not, so group changes also
            // move the incremental start point.
            UpdateIncrementalCookie(GetResultUpdateDate(result));
            return IsCorrectObjectClass(result, DirectoryLocation.GetUserObjectClass());
        }
        #endregion ProcessResult

        private SearchScope GetSearchScope(ImportItem item)
        {
            // Always a subtree search, whatever the item.
            return SearchScope.Subtree;
        }

        /// <summary>
        /// Gets the distinguished name which is the search base, also called the search root.
        /// </summary>
        /// <param name="item">The search item.</param>
        /// <returns>The DN (distinguished name) which is the start of the search base.</returns>
        public virtual string GetSearchBase(ImportItem item)
        {
            switch (item.ObjectClass)
            {
                case DirectoryObjectClass.User:
                    {
                        return DirectorySearchHelper.GetSearchBaseName(item.FullPath);
                    }

                case DirectoryObjectClass.Group:
                    {
                        // A group without a base name in its path falls back to the directory's
                        // distinguished name. Any other object class returns null.
                        string baseName = DirectorySearchHelper.GetSearchBaseName(item.FullPath);
                        if (!ValueUtility.IsEmptyOrNullString(baseName))
                        {
                            return baseName;
                        }

                        return DirectorySearchHelper.RetrieveDistinguishedName(DirectoryLocation);
                    }
            }

            return null;
        }

        #region Result conversion methods and cookie management
        private DirectoryObject BuildDirectoryObject(SearchResultEntry entry, ImportItem item)
        {
            DirectoryObject directoryObject = CreateDirectoryObject(item);
            directoryObject.Path = entry.DistinguishedName;

            try
            {
                foreach (DictionaryEntry attribute in entry.Attributes)
                {
                    DirectoryAttribute directoryAttribute = attribute.Value as DirectoryAttribute;
                    if (directoryAttribute == null)
                    {
                        continue;
                    }

                    string attributeName = directoryAttribute.Name.ToLower();
                    MultiValuedProperty attr = new MultiValuedProperty {Name = attributeName};
                    switch (attributeName)
                    {
                        case "objectsid":
                            {
                                // Only the first SID value is kept; the inner break ends the loop
                                // after one value.
                                foreach (object val in directoryAttribute)
                                {
                                    attr.Values.Add(FormatSid(val as byte[]));
                                    break;
                                }
                                break;
                            }

                        default:
                            {
                                // Only the first value is kept. An empty first value leaves the
                                // property with no values, and it is still added below.
                                foreach (object val in directoryAttribute)
                                {
                                    string stringValue = GetAttributeValueString(val);
                                    if (ValueUtility.IsEmptyOrNullString(stringValue))
                                    {
                                        break;
                                    }
                                    attr.Values.Add(stringValue);
                                    break;
                                }
                                break;
                            }
                    }

                    // Do not check for empty values since some group clients will want to keep entries
                    // empty but existing (in the case of an email group, you may wnat the email attribute
                    // to be blank but not nonexistent.)
                    directoryObject.AddProperty(attr);
                }
            }
            catch (Exception ex)
            {
                // One unreadable attribute discards the whole entry. Returning null makes
                // ProcessResult skip it, and the entry is not counted.
                Log.Error(ex, "Buiding DirectoryObject for result entry {0}", entry.DistinguishedName);
                return null;
            }

            _count += 1;
            return directoryObject;
        }

        protected string GetAttributeValueString(object o)
        {
            string s = null;
            // Only byte arrays are decoded, as UTF-8; any other value type yields null.
            byte[] bytes = o as byte[];
            if (bytes != null)
            {
                s = Encoding.UTF8.GetString(bytes);
            }
            return s;
        }

        protected bool IsCorrectObjectClass(DirectoryAsyncSearchResult result, string objectClassName)
        {
            // A result with no object classes is never treated as matching any class.
            if (result.Class == null)
            {
                return false;
            }

            foreach (string objClass in result.Class)
            {
                if (string.Equals(objClass, objectClassName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        protected void StoreNextIncrementalImportCookie()
        {
            // Update the IncrementalImportCookie.
            // Changes would be immediately reflected in the DirectoryLocationConfiguration stored in memory.
            // _nextIncrementalImportCookie holds the string that identifies the location of the item to start 
            // an incremental import search.
            try
            {
                // FindAll and SaveAll.  Not that we want to save anything else.
                // Load a new instance since the one being used may get overwritten by an interactive import.
                DirectoryImporterConfigurationManager configurationManager = new DirectoryImporterConfigurationManager();
                DirectoryLocationConfiguration locationConfiguration = configurationManager.LocationConfiguration;
                foreach (DirectoryLocation location in locationConfiguration.DirectoryLocations)
                {
                    // Matches by the == operator as DirectoryLocation defines it.
                    if (location == DirectoryLocation)
                    {
                        if (!location.IncrementalImport)
                        {
                            // Interactive import needed this time for either first time or with a certain filter.
                            // Cannot use the incremental token this time.
                            break;
                        }
                        // Advanced only for incremental imports, and only just before saving.
                        AdvanceIncrementalCookie();
                        location.IncrementalImportCookie = _nextIncrementalImportCookie;
                        locationConfiguration.Save(false);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Saving next incremental import cookie {0}", _nextIncrementalImportCookie);
            }
        }

        private void AdvanceIncrementalCookie()
        {
            // With no cookie, or a cookie unchanged since the import began, nothing is advanced,
            // so the next run starts from the same point.
            if (ValueUtility.IsEmptyOrNullString(_nextIncrementalImportCookie)) { return; }

            if (string.Equals(DirectoryLocation.IncrementalImportCookie, _nextIncrementalImportCookie))
            {
                return;
            }

            DateTime cookieDateUtc;
            // The cookie uses the generalized-time form yyyyMMddHHmmss.0Z. If parsing fails, the
            // current UTC time run through DateTimeHelper is used instead.
            if(!DateTime.TryParseExact(_nextIncrementalImportCookie, DirectoryImporterConstants.IncrementalImportTimestampFormat, 
                new CultureInfo(DirectoryImporterConstants.DefaultTimeCultureName), DateTimeStyles.AdjustToUniversal, out cookieDateUtc))
            {
                cookieDateUtc = DateTimeHelper.Get(DateTime.Now.ToUniversalTime(), 
                    DateTimeType.DirectoryImporterUpdatedTime, false);
            }

            // One second is added so the next incremental search excludes the newest entry already
            // imported, while keeping the same fixed-width format.
            _nextIncrementalImportCookie = cookieDateUtc.AddSeconds(1).ToString(DirectoryImporterConstants.IncrementalImportTimestampFormat);
        }

        protected void UpdateIncrementalCookie(string updateDate)
        {
            // The timestamps are fixed-width digits, so string order matches time order. A null
            // update date never wins, and any value replaces a null cookie.
            if (String.Compare(updateDate, _nextIncrementalImportCookie) > 0)
            {
                _nextIncrementalImportCookie = updateDate;
            }
        }

        protected string GetResultUpdateDate(DirectoryAsyncSearchResult result)
        {
            // The creation time is used only when the change time is missing.
            return GetAttributeStringValue(result, DirectoryImporterConstants.PropertyNameADModifyTimeStamp) ??
                   GetAttributeStringValue(result, DirectoryImporterConstants.PropertyNameADCreateTimeStamp);
        }

        protected string GetAttributeStringValue(DirectoryAsyncSearchResult result, string propertyName)
        {
            DirectoryAttribute updateTimeStampAttribute = result.SearchResultEntry.Attributes[propertyName];
            if (updateTimeStampAttribute != null && updateTimeStampAttribute.Count > 0)
            {
                // Only the first value is read, and only when it is already a string; byte values
                // give null.
                return updateTimeStampAttribute[0] as string;
            }

            return null;
        }
        #endregion Result conversion methods and cookie management

        public LdapConnection Connection
        {
            get
            {
                // Created lazily on first use and kept until Dispose.
                if (_connection == null)
                {
                    _connection = DirectorySearchHelper.CreateLdapConnection(DirectoryLocation);
                }

                return _connection;
            }
        }

        #region IAsyncSearchConsumer Members
        public void OnPageCompleted(object sender, DirectoryAsyncEventArgs e)
        {
            ImportItem item = e.SearchInfo.SearchState as ImportItem;

            // Each result on a page is converted and processed in order; a null conversion result
            // is skipped by ProcessResult.
            foreach (DirectoryAsyncSearchResult result in e.SearchResults)
            {
                ProcessResult(BuildDirectoryObject(result.SearchResultEntry, item));
            }
        }

        public void OnSearchCompleted(object sender, DirectoryAsyncEventArgs e)
        {
            // When this picked up the search has completed asynchronously.
            // Setting _waitHandle lets ImportCore() go on with the next item.
            _waitHandle.Set();
        }
        #endregion IAsyncSearchConsumer Members

        /// <summary>
        /// Gets a list of properties by doing a search for the first user in the directory
        /// and getting the properties on that object.  If this method is unsuccessful (and
        /// no properties are returned), it checks the location configuration to see if
        /// it needs to fetch the full directory schema.
        /// </summary>
        /// <param name="directoryLocation">The directory from which to retrieve properties.</param>
        /// <returns>A collection of properties.</returns>
        public static StringList FetchSchema(DirectoryLocation directoryLocation)
        {
            var properties = new StringList();
            // Anonymous locations are cloned with credentials checked before the schema is read;
            // the caller's object is not changed.
            if (directoryLocation.UseAnonymousAuthentication)
            {
                // Get credentials fro where we read from to copy them over
                // to where we test from. USERID is already UPN but if it was
                // originally DN it has been converted to UPN.
                // PASSWORD may need to be decrypted. 
                directoryLocation = directoryLocation.CloneWithCredentialsCheck();
            }

            DirectoryEntry directoryEntry = null;
            // Reading the class of a sample user is tried first. The full schema scan is used when
            // that is disabled or no user is found.
            if (!directoryLocation.FetchAllSchemaFields)
            {
                directoryEntry = FindAUserInDirectory(directoryLocation);
            }

            if (directoryEntry == null)
            {
                // Either fetch full schema is set or we have failed
                // to retrieve a user from the directory. Do it the hard way.
                Dictionary<string, DirectorySchemaEntry> schemaEntries = GetDirectorySchemaEntries(directoryLocation);
                if (schemaEntries != null)
                {
                    // The dictionary removes duplicates, since many classes share attributes; the
                    // values are unused.
                    Dictionary<string, int> attributes = new Dictionary<string, int>();
                    foreach (DirectorySchemaEntry entry in schemaEntries.Values)
                    {
                        if (entry != null)
                        {
                            if (entry.RequiredAttributes != null)
                            {
                                foreach (string attrib in entry.RequiredAttributes)
                                {
                                    if (!attributes.ContainsKey(attrib))
                                    {
                                        attributes.Add(attrib, 1);
                                    }
                                }
                            }

                            if (entry.OptionalAttributes != null)
                            {
                                foreach (string attrib in entry.OptionalAttributes)
                                {
                                    if (!attributes.ContainsKey(attrib))
                                    {
                                        attributes.Add(attrib, 1);
                                    }
                                }
                            }
                        }
                    }

                    properties.AddRange(attributes.Keys);
                    properties.Sort(StringComparer.CurrentCultureIgnoreCase);
                }

                // Returns an empty list when the schema cannot be read.
                return properties;
            }

            //
            // Fetch and return all the possible properties of the directory object passed.
            //
            try
            {
                // Get the schema for the class. The Schema entry will give the possible members of this class
                DirectoryEntry schema = directoryEntry.SchemaEntry;
                // Optional and mandatory property lists are read through late binding on the
                // native schema object. A failure is logged, and whatever was collected so far is
                // returned.
                Type schemaType = schema.NativeObject.GetType();

                // Get the members of the class
                object optionalMembers = schemaType.InvokeMember("OptionalProperties",
                          System.Reflection.BindingFlags.GetProperty |
                          System.Reflection.BindingFlags.Public |
                          System.Reflection.BindingFlags.Instance, null,
                          schema.NativeObject, null);
                if (optionalMembers is ICollection)
                {
                    foreach (string property in (ICollection)optionalMembers)
                    {
                        properties.Add(property);
                    }
                }

                object mandatoryMembers = schemaType.InvokeMember("MandatoryProperties",
                            System.Reflection.BindingFlags.GetProperty |
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Instance, null,
                            schema.NativeObject, null);
                if (mandatoryMembers is ICollection)
                {
                    foreach (string property in (ICollection)mandatoryMembers)
                    {
                        properties.Add(property);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fetching schema for location: {0}", directoryLocation.Location);
            }

            properties.Sort(StringComparer.CurrentCultureIgnoreCase);
            return properties;
        }

        private static DirectoryEntry FindAUserInDirectory(DirectoryLocation directoryLocation)
        {
            string userObjectClass = directoryLocation.GetUserObjectClass();
            try
            {
                //
                // Search the directory for any object that has the designated user objectclass holding
                // only the first user found.
                //
                DirectoryEntry rootEntry = DirectorySearchHelper.GetDirectoryEntry(directoryLocation);
                string filter = string.Format("objectClass={0}", userObjectClass);
                using (DirectorySearcher ds = new DirectorySearcher(rootEntry, filter))
                {
                    // FindOne returns null when no user exists; the resulting exception is caught,
                    // and null is returned.
                    SearchResult sr = ds.FindOne();
                    return sr.GetDirectoryEntry();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Looking for user of class {0} in directory {1}", userObjectClass, directoryLocation.Location);
            }

            return null;
        }

        /// <summary>
        /// Method to get the default user object classes.
        /// </summary>
        /// <returns>default user object classes</returns>
        public static StringList GetDefaultUserClasses()
        {
            DirectoryImporterConfigurationManager configurationManager = new DirectoryImporterConfigurationManager();
            DirectoryMappingConfiguration mappingConfiguration = configurationManager.DefaultMappingConfiguration;
            DirectoryMapping directoryMapping = mappingConfiguration.DirectoryMappings[DirectoryType.LDAP];
            return directoryMapping.ObjectClasses;
        }

        /// <summary>
        /// Retrieves the directory schema and then processes it to gather the 
        /// valid object classes available for a "person".
        /// </summary>
        /// <param name="directoryLocation">directoryLocation: The directory from which to get the schema</param>
        /// <returns>list of valid classes used for a directory person</returns>
        public static StringList FetchUserClasses(DirectoryLocation directoryLocation)
        {
            StringList classes = new StringList();

            // For various LDAP based directory servers, getting the user object classes 
            // is very different. For some, the LDAP schema contains this information
            // while others require guesswork.
            //
            // 1) Some servers define the user class 'person' directly in their schema.
            //
            // 2) On Active Directory and ADAM the schema holds a 'Person' class entry
            // (lDAPDisplayName 'person') from which the user classes inherit.
            //
            // 3) For Open LDAP installations, there is no structured database of keeping
            // track of the available objectclasses.  Instead, as part of the slapd.conf installation, the 
            // available object classes are available under the included .schema files.  
            // The configured 'core.schema' files usually include 'person.schema' which
            // is the definition of the Person (user) object class. 
            //
            // 4) Using any other directory configuration, the result is empty
            //

            Dictionary<string, DirectorySchemaEntry> schemaEntries = GetDirectorySchemaEntries(directoryLocation);
            // A null result means the schema could not be read. An empty list means it was read
            // but holds no person class.
            if (schemaEntries == null)
            {
                // Failed to get schema from directory.
                return null;
            }

            //// If we have a class called 'Person' or 'person' then move directly to the objects that inherit
            //// from that class.
            if (schemaEntries.ContainsKey(TopPersonClassNameUpper))
            {
                classes.Add(TopPersonClassNameUpper);
                AddChildren(schemaEntries[TopPersonClassNameUpper], classes);
            }
            // Both spellings are checked because dictionary keys are case-sensitive; Contains
            // prevents adding the lowercase name twice.
            if (schemaEntries.ContainsKey(TopPersonClassNameLower))
            {
                if (!classes.Contains(TopPersonClassNameLower))
                {
                    classes.Add(TopPersonClassNameLower);
                }
                AddChildren(schemaEntries[TopPersonClassNameLower], classes);
            }

            classes.Sort();
            return classes;
        }

        /// <summary>
        /// Retrieves the directory schema from a designated directory and returns the 
        /// schema entries as a dictionary.
        /// </summary>
        /// <param name="directoryLocation">directoryLocation: The directory from which to retrieve the schema.</param>
        /// <returns>schema entries found</returns>
        private static Dictionary<string, DirectorySchemaEntry> GetDirectorySchemaEntries(DirectoryLocation directoryLocation)
        {
            try
            {
                using LdapConnection connection = DirectorySearchHelper.CreateLdapConnection(directoryLocation);

                // We can now issue LDAP queries.  First we need to get the directory that holds the schema 
                // information.  We start by going to the root directory entry and looking for the
                // subSchemaSubEntry attribute, which only ADAM servers will return.
                string schemaDN = TryGetSchemaDN(DirectorySearchHelper.GetSearchBaseName(directoryLocation.Location),
                    connection);

                // Get the full definition of the objectClass entry.  On an ADAM directory
                // this in the CN=SubSchema,... and on LDAP it is CN=Schema,...  We first search
                // for a specify schemaDN and if that fails look at the known directory places where
                // LDAP and ADAM publish their schema.
                SearchResultEntry result;
                if (!TryGetSchemaEntry(schemaDN, connection, out result) &&
                    !TryGetSchemaEntry(DirectoryImporterConstants.SchemaDN1, connection, out result) &&
                    !TryGetSchemaEntry(DirectoryImporterConstants.SchemaDN2, connection, out result))
                {
                    // Cannot find LDAP schema here so there is nothing more to do.
                    return null;
                }

                // Return the object class definitions
                DirectoryAttribute oc = result.Attributes[DirectoryImporterConstants.PropertyNameSchemaClasses];
                // A schema entry without objectClasses yields null, the same as a failed lookup.
                if (oc == null) { return null; }

                Dictionary<string, DirectorySchemaEntry> schemaEntries = new Dictionary<string,DirectorySchemaEntry>();
                DirectorySchemaEntry entry;
                foreach (object o in oc)
                {
                    byte[] bytes = o as byte[];
                    if (bytes != null)
                    {
                        // Definitions are decoded as ASCII.
                        entry = new DirectorySchemaEntry(Encoding.ASCII.GetString(bytes));
                        // When two definitions share a name, the first one is kept.
                        if (!schemaEntries.ContainsKey(entry.Name))
                        {
                            schemaEntries[entry.Name] = entry;
                        }
                    }
                }

                // Build the parent-child relations of the entries.
                foreach (string entryName in schemaEntries.Keys)
                {
                    entry = schemaEntries[entryName];
                    DirectorySchemaEntry parentEntry;
                    // Links a class to its parent only when the parent is defined in the same
                    // schema; classes with a missing parent stay unlinked roots.
                    if (!String.IsNullOrEmpty(entry.Superior)
                        && schemaEntries.TryGetValue(entry.Superior, out parentEntry))
                    {
                        parentEntry.Children.Add(entry);
                        entry.Parent = parentEntry;
                    }
                }

                return schemaEntries;
            }
            catch (LdapException ex)
            {
                Log.Error(ex, "Retrieving directory schema for {0}", directoryLocation.Location);
                // LDAP failures are rethrown as a connection failure for the caller; other
                // failures propagate unchanged.
                throw new DirectoryConnectionFailedException(ex);
            }
        }

        private static string TryGetSchemaDN(string baseDN, LdapConnection connection)
        {
            SearchResultEntry rootSchemaEntry = FindEntry(baseDN, connection,
                DirectoryImporterConstants.PropertyNameSubSchemaSubentry);
            try
            {
                if (rootSchemaEntry != null
                    && rootSchemaEntry.Attributes.Contains(DirectoryImporterConstants.PropertyNameSubSchemaSubentry))
                {
                    return rootSchemaEntry.Attributes[DirectoryImporterConstants.PropertyNameSubSchemaSubentry][0].ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Retrieving Schema DN for {0}", baseDN);
            }

            return null;
        }

        private static bool TryGetSchemaEntry(string distinguishedName, LdapConnection connection, out SearchResultEntry result)
        {
            result = FindEntry(distinguishedName, connection, DirectoryImporterConstants.PropertyNameSchemaClasses);
            return result != null
                && result.Attributes[DirectoryImporterConstants.PropertyNameSchemaClasses] != null 
                && result.Attributes[DirectoryImporterConstants.PropertyNameSchemaClasses].Count > 0;
        }

        private static SearchResultEntry FindEntry(string distinguishedName, LdapConnection connection,
            string attributeToRetrieve)
        {
            SearchResultEntry result;

            // Ask for nothing more than the requested attribute on the given entry.  On a
            // real ADAM directory where CN=schema exists the root returns its subSchemaSubEntry,
            // and on a 'reinstalled' server with the default CN=Subschema you see CN=SubSchema instead.
            try
            {
                // A base-scope search reads only the named entry and only the requested attribute.
                SearchRequest request = new SearchRequest(
                    distinguishedName /*dn*/,
                    DirectoryImporterConstants.DefaultLDAPFilter /*LDAP query string*/,
                    SearchScope.Base,
                    attributeToRetrieve);
                SearchResponse response = connection.SendRequest(request) as SearchResponse;
                if (response == null || response.Entries.Count == 0)
                {
                    return null;
                }

                result = response.Entries[0];
            }
            catch (LdapException ex)
            {
                Log.Error(ex, "Trying to find Schema attribute {0} for DN {1}", attributeToRetrieve, distinguishedName);
                throw new DirectoryConnectionFailedException(ex);
            }

            return result;
        }

        private static void AddChildren(DirectorySchemaEntry entry, StringList classes)
        {
            // Walks every descendant depth-first. Contains keeps each name only once even when it
            // is reachable along several paths.
            foreach (DirectorySchemaEntry child in entry.Children)
            {
                if (!classes.Contains(child.Name))
                {
                    classes.Add(child.Name);
                }
                AddChildren(child, classes);
            }
        }

    }
}
