using System;
using System.Linq;
using TrackIt.Utility.Common;
using System.Xml.Serialization;
using TrackIt.Utility.Encryption;

namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// A tuple representing
	/// a location to import 
	/// users and/or technicians from.
	/// </summary>
	[Serializable]
	public class DirectoryLocation
	{
		private ImportItemCollection _userItems;
		private ImportItemCollection _technicianItems;
		private ImportFieldCollection _technicianFields;
		private ImportFieldCollection _userFields;

		public bool UseAnonymousAuthentication { get; set; }
		public DirectoryType DirectoryType { get; set; }
		public string Location { get; set; }
		public string UserName { get; set; }

		///<summary>
		///Represents the password in a plain, decrypted format
		///</summary>
		[XmlIgnore]
		public string DecryptedPassword
		{
			// Every read decrypts and every write encrypts, so RawPassword is the only stored form
			// and the round trip runs through ComponentEncryption each time.
			get { return ComponentEncryption.DecryptData(RawPassword); }
			set { RawPassword = ComponentEncryption.EncryptData(value); }
		}

		///<summary>
		///Represents the password as encrypted data
		///</summary>
		public string RawPassword { get; set; }

		public string UserObjectClass { get; set; }

		/// <summary>
		/// Builds a fresh collection on each read holding user items first, then technician items;
		/// adding to the result changes neither source list.
		/// </summary>
		public ImportItemCollection Items
		{
			get
			{
				var merged = new ImportItemCollection();

				foreach (var item in UserItems)
				{
					merged.Add(item);
				}

				foreach (var item in TechnicianItems)
				{
					merged.Add(item);
				}

				return merged;
			}
		}

		public ImportItemCollection TechnicianItems
		{
			// Lazily creates an empty collection so callers never see null, even after a null was
			// assigned through the setter.
			get { return _technicianItems ?? (_technicianItems = new ImportItemCollection()); }
			set { _technicianItems = value; }
		}

		public ImportItemCollection UserItems
		{
			get { return _userItems ?? (_userItems = new ImportItemCollection()); }
			set { _userItems = value; }
		}

		public ImportFieldCollection UserFields
		{
			get { return _userFields ?? (_userFields = new ImportFieldCollection()); }
			set { _userFields = value; }
		}

		public ImportFieldCollection TechnicianFields
		{
			get { return _technicianFields ?? (_technicianFields = new ImportFieldCollection()); }
			set { _technicianFields = value; }
		}

		public bool IncrementalImport { get; set; }
		public string IncrementalImportCookie { get; set; }
		public bool IsSecure { get; set; }

		/// <summary>
		/// In AD the DN is of the form CN=foo,DC=bar, etc.
		/// For AD, only the foo part is saved, and later when looking up,
		/// the bar part is automatically prepended by the DL Importer.
		/// In some odd cases the bar part should not be prepended, e.g.,
		/// when the foo part (the DN) is one of the well known GUID paths of the
		/// domain such as the Microsoft System container which contains
		/// the DN of the form CN=foo,CN=System, in such cases this flag
		/// ShouldPrependDomainName would be false, indicating that
		/// the DL importer should not prepend the domain name when searching.
		/// If this is false then the whole DN should be saved, e.g.,
		/// "CN=foo,CN=System".
		/// </summary>
		public bool ShouldPrependDomainName { get; set; }

		/// <summary>
		/// Skip Extra Validations (Administrator users) on Directory configuration / schema segments / skip trying to resolve [defaultNameContext_ with AD connection 
		/// </summary>
		public bool SkipExtraValidation { get; set; }

		public string ScriptPath { get; set; }
		public bool IsEnabled { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// This flag is used to retrieve all the AD fields in the direcotry
		/// search results. This is unlike the Items collection, which
		/// determines specific AD fields etc. to use in user mapping.
		/// </summary>
		public bool FetchAllSchemaFields { get; set; }

		/// <summary>
		/// The parameterless form starts anonymous and with domain prepending on, and is the only
		/// constructor that also creates the item collections.
		/// </summary>
		public DirectoryLocation()
		{
			DirectoryType = DirectoryType.ActiveDirectory;
			Location = null;	//This is the root path. E.g., for AD the domain path
			RawPassword = null;
			UserName = null;
			UserObjectClass = null;	//This is whatever root object class in the directory is used
										//for example, user for AD, and inetOrgPerson for most other directories		
			IncrementalImport = false;
			IncrementalImportCookie = null;
			UseAnonymousAuthentication = true;
			ShouldPrependDomainName = true;
			FetchAllSchemaFields = false;

			_userFields = new ImportFieldCollection();
			_technicianFields = new ImportFieldCollection();
			_userItems = new ImportItemCollection();
			_technicianItems = new ImportItemCollection();
		}

		/// <summary>
		/// Anonymous authentication is inferred from an empty or null user name, so passing a name
		/// always turns it off. Item collections are left null here and are created on first read.
		/// </summary>
		public DirectoryLocation(DirectoryType directoryType, string location, string userName, string password, string userObjectClass)
		{
			DirectoryType = directoryType;
			Location = location;
			DecryptedPassword = password;
			UserName = userName;
			UserObjectClass = userObjectClass;
			IncrementalImport = false;
			IncrementalImportCookie = null;
			UseAnonymousAuthentication = ValueUtility.IsEmptyOrNullString(userName);
			// Non-AD types start with prepending off; for example a non-AD location gets false and
			// an ActiveDirectory one gets true.
			ShouldPrependDomainName = directoryType == DirectoryType.ActiveDirectory; //only prepend domain name for AD
			FetchAllSchemaFields = false;			

			_userFields = new ImportFieldCollection();
			_technicianFields = new ImportFieldCollection();
		}

		public DirectoryLocation(DirectoryType directoryType, string location, string userName, string password)
		{
			DirectoryType = directoryType;
			Location = location;
			DecryptedPassword = password;
			UserName = userName;
			UserObjectClass = null;
			IncrementalImport = false;
			IncrementalImportCookie = null;
			UseAnonymousAuthentication = ValueUtility.IsEmptyOrNullString(userName);
			ShouldPrependDomainName = directoryType == DirectoryType.ActiveDirectory; //only prepend domain name for AD
			FetchAllSchemaFields = false;

			_userFields = new ImportFieldCollection();
			_technicianFields = new ImportFieldCollection();
		}

		/// <summary>
		/// Only an exact DirectoryLocation matches, never a subclass.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof(DirectoryLocation)) return false;
			return Equals((DirectoryLocation)obj);
		}

		/// <summary>
		/// Compares connection settings only; Name, the cookie, the prepend flag,
		/// FetchAllSchemaFields, SkipExtraValidation and the item and field collections are
		/// ignored. The password is compared in its encrypted form.
		/// </summary>
		public bool Equals(DirectoryLocation obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return obj.UseAnonymousAuthentication.Equals(UseAnonymousAuthentication) && Equals(obj.DirectoryType, DirectoryType) && obj.IncrementalImport.Equals(IncrementalImport) && obj.IsEnabled.Equals(IsEnabled) && obj.IsSecure.Equals(IsSecure) && Equals(obj.Location, Location) && Equals(obj.RawPassword, RawPassword) && Equals(obj.ScriptPath, ScriptPath) && Equals(obj.UserName, UserName) && Equals(obj.UserObjectClass, UserObjectClass);
		}

		/// <summary>
		/// Must hash exactly the members Equals compares, or equal locations would land in
		/// different hash buckets.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int result = UseAnonymousAuthentication.GetHashCode();
				result = (result * 397) ^ DirectoryType.GetHashCode();
				result = (result * 397) ^ IncrementalImport.GetHashCode();
				result = (result * 397) ^ IsEnabled.GetHashCode();
				result = (result * 397) ^ IsSecure.GetHashCode();
				result = (result * 397) ^ (Location != null ? Location.GetHashCode() : 0);
				result = (result * 397) ^ (RawPassword != null ? RawPassword.GetHashCode() : 0);
				result = (result * 397) ^ (ScriptPath != null ? ScriptPath.GetHashCode() : 0);
				result = (result * 397) ^ (UserName != null ? UserName.GetHashCode() : 0);
				result = (result * 397) ^ (UserObjectClass != null ? UserObjectClass.GetHashCode() : 0);
				return result;
			}
		}

		/// <summary>
		/// Copies the encrypted password as is, with no decrypt and re-encrypt. Name, IsEnabled,
		/// IsSecure, ScriptPath, SkipExtraValidation and the item collections are not copied, so
		/// the clone keeps the fresh empty item lists its constructor made.
		/// </summary>
		public object Clone(bool deepClone)
		{
			var newLocation = new DirectoryLocation();
			newLocation.DirectoryType = DirectoryType;
			newLocation.Location = Location;
			newLocation.RawPassword = RawPassword;
			newLocation.UserName = UserName;
			newLocation.UseAnonymousAuthentication = UseAnonymousAuthentication;
			newLocation.UserObjectClass = UserObjectClass;
			newLocation.IncrementalImport = IncrementalImport;
			newLocation.IncrementalImportCookie = IncrementalImportCookie;
			newLocation.ShouldPrependDomainName = ShouldPrependDomainName;
			newLocation.FetchAllSchemaFields = FetchAllSchemaFields;

			if (deepClone)
			{
				newLocation._userFields = (ImportFieldCollection)_userFields.Clone();
				newLocation._technicianFields = (ImportFieldCollection)_technicianFields.Clone();
			}
			else
			{
				// A shallow clone shares the field collections, so editing one location's fields
				// also changes the other's.
				newLocation._userFields = _userFields;
				newLocation._technicianFields = _technicianFields;
			}

			return newLocation;
		}

		public object Clone(bool deepClone, bool clearId)
		{
			//NOTE: the DirectoryLocation is like a tuple and has no ID so
			//we can call it passing the default parameter
			return Clone(deepClone);
		}

		/// <summary>
		/// Setting DecryptedPassword to null stores whatever EncryptData returns for null, not
		/// necessarily null.
		/// </summary>
		public DirectoryLocation CloneWithoutCredentials()
		{
			var ret = (DirectoryLocation)Clone(true);

			ret.UserName = null;
			ret.DecryptedPassword = null;

			return ret;
		}

		///<summary>
		/// Returns a copy of this DirectoryLocation object with user credentials cleared in the
		/// copy if the original object didn't use credentials for authentication. Used to allow
		/// for not storing credentials when authentication is set to type "Basic: Anonymous".
		///</summary>
		///<returns>A copy of this DirectoryLocation object but with credentials cleared if the
		/// original is set to use Basic: Anonymous authentication, otherwise just the clone.</returns>
		public DirectoryLocation CloneWithCredentialsCheck()
		{
			// A location with credentials keeps them and gets a shallow clone; an anonymous one is
			// deep-cloned and stripped of its credentials.
			if (!UseAnonymousAuthentication)
				return Clone(false) as DirectoryLocation;
			
			return CloneWithoutCredentials();
		}		

		/// <summary>
		/// Delegates to the static object.Equals, which handles nulls and then calls the overridden
		/// Equals.
		/// </summary>
		public static bool operator ==(DirectoryLocation left, DirectoryLocation right)
		{
			return Equals(left, right);
		}

		public static bool operator !=(DirectoryLocation left, DirectoryLocation right)
		{
			return !Equals(left, right);
		}

		public string GetUserObjectClass()
		{
			// An empty or null configured class falls back to the default for the directory type.
			return !string.IsNullOrEmpty(UserObjectClass) ? UserObjectClass : GetUserObjectClass(DirectoryType);
		}

		public string GetUserObjectClass(DirectoryType directoryType)
		{
			switch (directoryType)
			{
				case DirectoryType.ActiveDirectory:
					return DirectoryImporterConstants.DefaultADUserObjectClass;
				default:
					// Every type other than ActiveDirectory gets this class.
					return DirectoryImporterConstants.DefaultLDAPUserObjectClass;
			}
		}

		public ImportItemCollection GetItems(ItemType type)
		{
			switch (type)
			{
				case ItemType.User:
					return UserItems;
				case ItemType.Technician:
					return TechnicianItems;
				default:
					// Unknown item types get a new, detached collection, so additions to it are
					// lost.
					return new ImportItemCollection();
			}
		}

		/// <summary>
		/// Unknown item types are silently ignored.
		/// </summary>
		public void SetItems(ItemType type, ImportItemCollection coll)
		{
			switch (type)
			{
				case ItemType.User:
					UserItems = coll;
					break;
				case ItemType.Technician:
					TechnicianItems = coll;
					break;
			}
		}

		/// <summary>
		/// Leaves out the password in both forms.
		/// </summary>
		public override string ToString()
		{
			return string.Format("DirectoryType: {0}, Location: {1}, UserName: {2}, UserObjectClass: {3}, IncrementalImport: {4}, IsEnabled: {5}", DirectoryType, Location, UserName, UserObjectClass, IncrementalImport, IsEnabled);
		}
	}
}
