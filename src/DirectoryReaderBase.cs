using System;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common.Logging;
using TrackIt.Core.SystemLog;
using TrackIt.Core.BOM.SystemLog;

using Context = TrackIt.Core.BOM.SystemLog.Context;

namespace TrackIt.Core.DirectoryImporter
{
    /// <summary>
    /// Base class for all directory readers.
    /// </summary>
    public abstract class DirectoryReaderBase : IDisposable
    {
        /// <summary>
        /// Clears the collection before dropping it, so any other holder of the Results reference
        /// also sees it emptied. The request state is only dereferenced here and never disposed,
        /// since the reader does not own it.
        /// </summary>
        public virtual void Dispose()
        {
            if (_results != null)
            {
                _results.Clear();
                _results = null;
            }
            if (_clientRequestState != null)
            {
                _clientRequestState = null;
            }
        }

        // Metadata identifying directory import general exception.
        private const int DirectoryImportExceptionMetadataId = 7058;

        #region Declarations
        /// <summary>
        /// Location of external directory from which to populate Directory object.
        /// </summary>
        private DirectoryLocation _directoryLocation;
        /// <summary>
        /// LDAP filter that is used to search the directory.
        /// </summary>
        protected string _filter;
        /// <summary>
        /// Collection of directory objects.
        /// </summary>
        protected DirectoryObjectCollection _results;
        /// <summary>
        /// Any object that has to be retained on a per request basis.
        /// </summary>
        private object _clientRequestState;
        /// <summary>
        /// Used when encountering duplicates
        /// </summary>
        private System.Collections.Specialized.StringDictionary _resultPathMap;

        #endregion Declarations

        #region Ctors
        /// <summary>
        /// Builds a new tree importer with <code>objectClass=*</code> as the default filter.
        /// </summary>
        /// <param name="directoryLocation">Directory from which to create object tree.</param>
        protected DirectoryReaderBase(DirectoryLocation directoryLocation)
        {
            _directoryLocation = directoryLocation;
            _results = new DirectoryObjectCollection();
            // The {Incremental} token is left in place so the filter builder can substitute the
            // incremental clause later; a non-incremental import must still end up with a valid
            // filter.
            _filter = "(&(objectClass=*){Incremental})";
            _resultPathMap = new System.Collections.Specialized.StringDictionary();
        }

        /// <summary>
        /// Builds a new tree importer using the specified filter
        /// </summary>
        /// <param name="directoryLocation">Directory from which to create object tree.</param>
        /// <param name="filter">LDAP filter to be used when querying the directory.</param> 
        protected DirectoryReaderBase(DirectoryLocation directoryLocation, string filter)
        {
            _directoryLocation = directoryLocation;
            // Unlike the default constructor, the caller's filter is stored as given, so it
            // carries an {Incremental} placeholder only if the caller put one there.
            _filter = filter;
            _results = new DirectoryObjectCollection();
            _resultPathMap = new System.Collections.Specialized.StringDictionary();
        }
        #endregion Ctors

        #region Properties
        /// <summary>
        /// The type of directory with which this importer interacts.
        /// </summary>
        public DirectoryType DirectoryType
        {
            get { return _directoryLocation.DirectoryType; }
        }

        /// <summary>
        /// Collection of directory objects.
        /// </summary>
        public DirectoryObjectCollection Results
        {
            get { return _results; }
        }

        /// <summary>
        /// Client maintained state object.
        /// </summary>
        public object ClientRequestState
        {
            get { return _clientRequestState; }
            set { _clientRequestState = value; }
        }
        #endregion Properties

        #region IImporter Members

        /// <summary>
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
        public void Import()
        {
            // The hooks always bracket ImportCore. PostImportTask still runs after a client
            // cancels, because cancellation is caught below; any other exception skips it.
            PreImportTask();
            try
            {
                // A SynchronizationCancelledException raised by ProcessResult unwinds the whole
                // import, including items not yet searched, and is only logged.
                ImportCore(); // kick off the process
            }
            catch(SynchronizationCancelledException sce)
            {
                //// General import failure, log exception to system log.
                SystemLogHelper.Create(Context.DirectoryImporter, EventType.Error, DirectoryImportExceptionMetadataId, new string[] { }, ErrorUtility.GetExceptionReport(sce));
            }
            PostImportTask();
        }

        /// <summary>
        /// To allow the client to attach to a result being detected.
        /// </summary>
        public delegate void ImportDelegate(ImportArgs args);

        /// <summary>
        /// Allows the client to attach to an import event.
        /// </summary>
        public event ImportDelegate SynchronizeOne;

        protected abstract void ImportCore();

        protected virtual string DirectoryLocationPrefix
        {
            get { return DirectoryImporterConstants.DefaultLocationPrefix; }
        }

        public DirectoryLocation DirectoryLocation
        {
            get { return _directoryLocation; }
            set { _directoryLocation = value; }
        }

        /// <summary>
        /// Returns the AdPath of the root object.
        /// </summary>
        /// <returns>Root as AdPath</returns>
        public virtual string CalculateLocation()
        {
            return DirectoryLocation.Location;
        }
        #endregion // IImporter Members

        protected virtual void PreImportTask() { }
        protected virtual void PostImportTask() { }

        /// <summary>
        /// Helps in creating the key for translating directory object to TrackIT attributes.
        /// </summary>
        /// <param name="directoryObject">Directory object returned</param>
        /// <returns></returns>
        public virtual string BuildKey(DirectoryObject directoryObject)
        {
            return null;
        }

        /// <summary>
        /// Indicates if user status is disabled.
        /// </summary>
        /// <param name="directoryObject">Directory object</param>
        /// <returns></returns>
        protected virtual bool IsObjectDisabled(DirectoryObject directoryObject)
        {
            return false;
        }

        /// <summary>
        /// Stores the object being returned after the search
        /// </summary>
        /// <param name="directoryObject">Object to store</param>
        protected void ProcessResult(DirectoryObject directoryObject)
        {
            // A null object, such as one whose attributes could not be converted, is silently
            // skipped.
            if (directoryObject == null) { return; }

            // Clients can hook into the DirectoryReaderBase.SynchronizeOne event to act on each
            // item as soon as it is created (rather than collect each in the Results collection
            // for later processing).
            // In such a case, do not save the entry in the collection for later processing.
            // Throw the SynchronizationCancelledException if client cancels the import

            #region Duplicate check
            string path = String.Format("|{0}| + |{1}|", directoryObject.ItemType, directoryObject.Path);
            // The key combines the item type and the path, for example "|User| + |cn=a,dc=x|". The
            // same DN reached through two groups is therefore reported once per item type.
            if (_resultPathMap.ContainsKey(path))
            {
                return;
            }
            #endregion

            // Add disabled status before letting the client know all is ready.
            // (Client may need that info depending on their business logic.)
            directoryObject.IsDisabled = IsObjectDisabled(directoryObject);

            // With no subscriber the object is collected in Results. With a subscriber it is only
            // passed to the event, and Results stays empty.
            if (SynchronizeOne == null)
            {
                _results.Add(directoryObject);
            }
            else
            {
                ImportArgs args = new ImportArgs(this, directoryObject, _clientRequestState);
                SynchronizeOne(args);
                if (args.Cancel)
                {
                    // The path is not recorded before this throw, so a cancelled object is not
                    // marked as seen.
                    throw new SynchronizationCancelledException();
                }
            }

            #region Duplicate check update
            // Recorded only after the object was stored or delivered without cancellation; the
            // stored value is irrelevant, only the key matters.
            _resultPathMap[path] = null;
            #endregion
        }

        /// <summary>
        /// Filter to be used when querying the directory.
        /// </summary>
        protected virtual string Filter
        {
            get { return _filter; }
            set { _filter = value; }
        }

        /// <summary>
        /// Default properties when querying the directory service.
        /// </summary>
        protected virtual string[] DefaultProperties
        {
            get { return null; }
        }

        #region Static methods

        /// <summary>
        /// Formats binary SID into a string form.
        /// </summary>
        /// <param name="binaryForm">32 byte long binary value retrieved from directory.</param>
        /// <returns>SID represented in string form.</returns>
        protected static string FormatSid(byte[] binaryForm)
        {
            // Reads the SID starting at offset 0 of the array; a null or malformed array throws
            // here.
            System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(binaryForm, 0);
            return sid.ToString();
        }

        /// <summary>
        /// Format a 16 byte GUID into a string.
        /// </summary>
        /// <param name="binaryForm">16 byte long binary value representing a GUID.</param>
        /// <returns>GUID formatted as a string.</returns>
        protected static string FormatGuid(byte[] binaryForm)
        {
            // The Guid constructor requires exactly 16 bytes and throws otherwise.
            Guid guid = new Guid(binaryForm);
            return guid.ToString();
        }

        /// <summary>
        /// Based on the item being retrieved (a user or a group), create a new import object of 
        /// the correct type.  NOTE: The <code>FullPath</code> passed as part of the item defines
        /// the location of the item to get.
        /// </summary>
        /// <param name="item">An item for which to get information.</param>
        /// <returns>The 'created' directory object.</returns>
        protected DirectoryObject CreateDirectoryObject(ImportItem item)
        {
            // Only the item type and licence allocation are copied from the import item; path and
            // properties are filled in by the caller.
            DirectoryObject directoryObject = new DirectoryObject(item.ItemType);
            directoryObject.LicenseAllocation = item.LicenseAllocation;
            return directoryObject;
        }
        #endregion Static methods
    }
}
