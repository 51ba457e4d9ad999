using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// Directory reader implementation for Active Directory (AD).
	/// </summary>
	public class ActiveDirectoryReader : LDAPReader
	{
		/// <summary>
		/// Bit 2 of userAccountControl marks a disabled account; IsObjectDisabled tests only this
		/// bit, so other flags set on the same value do not affect the result.
		/// </summary>
		private const int DisabledObjectFlag = 2;

		/// <summary>
		/// Initializes a new instance of the <see cref="ActiveDirectoryReader"/> class.
		/// </summary>
		/// <param name="directoryLocation">The directory location.</param>
		public ActiveDirectoryReader( DirectoryLocation directoryLocation ) : base( directoryLocation )
		{
			// Users must be person/user objects with a sAMAccountName; groups match on objectClass
			// alone. The {Incremental} marker sits only inside the user branch, so removing it
			// never widens the group match, and {PrimaryGroup} is ORed-in context for the whole
			// expression.
			_filter = "(&" +
						"(|" +
							"(&(objectCategory=person)(objectClass=user)(sAMAccountName=*){Incremental})" +
							"(objectClass=group)" +
						"){PrimaryGroup})";
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ActiveDirectoryReader"/> class that uses
		/// the specified filter instead of its own.
		/// </summary>
		/// <param name="directoryLocation">The directory location.</param>
		/// <param name="filter">The LDAP filter to be used when querying the directory.</param>
		public ActiveDirectoryReader( DirectoryLocation directoryLocation, string filter ) : base( directoryLocation, filter )
		{
		}

		/// <summary>
		/// Gets the LDAP search base to set for the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		public override string GetSearchBase( ImportItem item )
		{
			// Only groups that resolve to a primary group SID are searched from the domain root,
			// because primary group members are found by attribute rather than by being children
			// of the group.
			if( item.ObjectClass == DirectoryObjectClass.Group
				&& !string.IsNullOrEmpty( DirectorySearchHelper.GetADPrimaryGroupSID( item.FullPath
					, DirectoryLocation.UserName
					, DirectoryLocation.DecryptedPassword ) ) )
			{
				return DirectorySearchHelper.RetrieveDistinguishedName( DirectoryLocation );
			}

			return base.GetSearchBase( item );
		}

		/// <summary>
		/// Calculates the item filter to use based on the specified item
		/// </summary>
		/// <param name="item">User or group</param>
		/// <returns>
		/// A search filter to use to retrieve all the user items that are 
		/// children of the specified group item.
		/// </returns>
		public override string CalculateItemFilter( ImportItem item )
		{
			string itemFilter = null;

			// With no FullPath, or an object class not handled below, itemFilter stays null and
			// the base class filter is used instead.
			if( !String.IsNullOrEmpty( item.FullPath ) )
			{
				switch( item.ObjectClass )
				{
					case DirectoryObjectClass.Group:
						itemFilter = CalculateGroupFilter( item );
						break;
					case DirectoryObjectClass.User:
						// Users get no primary group clause, and the incremental clause is kept
						// unless the item is the recently modified marker item.
						itemFilter = ResolveFilterMarkers( item, groupFilterString: null, isRecentlyUpdated: false );
						break;
				}
			}

			if( ValueUtility.IsEmptyOrNullString( itemFilter ) )
			{
				itemFilter = base.CalculateItemFilter( item );
			}

			return itemFilter;
		}

		/// <summary>
		/// Builds the key for the given directory object. This key is used to determine if two different imports 
		/// are bringing in the same directory object. This prevents a duplicate TrackIt record.
		/// </summary>
		/// <param name="directoryObject">The directory object.</param>
		/// <returns>
		/// A string that identifies <paramref name="directoryObject"/> for the purposes of testing duplicate imports.
		/// </returns>
		public override string BuildKey( DirectoryObject directoryObject )
		{
			// The objectSid prefix makes the key distinct for each AD account even when the fields
			// used by the base key match, for example "|objectSid='S-1-5-...'|" followed by the
			// base key.
			return String.Format( DirectoryImporterConstants.EntityKeyFormat, DirectoryImporterConstants.PropertyNameSID, directoryObject.GetFieldValue( DirectoryImporterConstants.PropertyNameSID ) ) + base.BuildKey( directoryObject );
		}

		/// <summary>
		/// Calculates the group filter.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		protected string CalculateGroupFilter( ImportItem item )
		{
			string groupFilterString = null;
			// Defaults to true so that when whenChanged is missing or reading the group fails, the
			// incremental clause is dropped and all members are read.
			bool isRecentlyUpdated = true;

			try
			{
				using( DirectoryEntry directoryEntry = DirectorySearchHelper.GetDirectoryEntry( item.FullPath
					, DirectoryLocation.UserName
					, DirectoryLocation.DecryptedPassword ) )
				{
					PropertyValueCollection whenChangedField = directoryEntry.Properties[DirectoryImporterConstants.PropertyNameADModifyTimeStamp];

					if( whenChangedField != null
						&& whenChangedField.Count > 0
						&& whenChangedField[0] is DateTime )
					{
						// This format matches LDAP generalized time, so an ordinal string compare
						// against the cookie orders by date, e.g. "20240105120000.0Z" sorts after
						// "20231231235959.0Z".
						var groupUpdated = ( ( DateTime )whenChangedField[0] ).ToString( DirectoryImporterConstants.IncrementalImportTimestampFormat );
						isRecentlyUpdated = string.Compare( groupUpdated, DirectoryLocation.IncrementalImportCookie, StringComparison.OrdinalIgnoreCase ) >= 0;
						// The cookie advances to the newest whenChanged seen; the comparison above
						// must run first so it uses the earlier cookie value.
						UpdateIncrementalCookie( groupUpdated );
					}

					groupFilterString = DirectorySearchHelper.GetADPrimaryGroupFilterString( directoryEntry );
				}
			}
			catch( Exception e )
			{
				// The error is logged and not rethrown, so the group is still searched with a null
				// primary group clause and the incremental clause dropped.
				Log.Error( e, "Some group members might not be retrieved because CalculateGroupFilter failed for group '{0}'.", item.FullPath );
			}

			return ResolveFilterMarkers( item, groupFilterString, isRecentlyUpdated );
		}

		private string ResolveFilterMarkers( ImportItem item, string groupFilterString, bool isRecentlyUpdated )
		{
			// A null groupFilterString removes the marker, leaving only the base user/group
			// clauses.
			string returnValue = Filter.Replace( DirectoryImporterConstants.PrimaryGroupClauseMarker, groupFilterString );

			// A changed group, or the recently modified marker item, drops the incremental clause
			// so that every member is returned and not just recently changed ones.
			if( string.Equals( item.Name, DirectoryImporterConstants.RecentlyModifiedItem ) || isRecentlyUpdated )
			{
				returnValue = returnValue.Replace( DirectoryImporterConstants.IncrementalClauseMarker, null );
			}

			return returnValue;
		}

		/// <summary>
		/// Calculates the server path of the top level of the Active Directory tree.
		/// </summary>
		/// <returns>
		/// The directory server name in the format "server_name.domain_name.extension"
		/// or null if unable to determine the server name.
		/// </returns>
		public override string CalculateLocation()
		{
			return DirectorySearchHelper.GetADServerName( DirectoryLocation );
		}

		/// <summary>
		/// Determines if the specified directory object represents a disabled user account.
		/// </summary>
		/// <param name="directoryObject">A directory object.</param>
		/// <returns>True if the specified directory object represents a disabled user account.</returns>
		protected override bool IsObjectDisabled( DirectoryObject directoryObject )
		{
			string userAccountControlValue = directoryObject.GetFieldValue( DirectoryImporterConstants.PropertyNameUserAccountControl );
			int userAccountControlFlags;

			// A missing or non-numeric userAccountControl counts as enabled.
			return Int32.TryParse( userAccountControlValue, out userAccountControlFlags )
				&& ( userAccountControlFlags & DisabledObjectFlag ) == DisabledObjectFlag;
		}

		private bool IsRecursiveGroup( DirectoryAsyncSearchResult result, ImportItem importItem )
		{
			// Both conditions must hold: the result has to be a container-like class and the
			// import item must resolve to a non-empty primary group filter.
			return ( IsCorrectObjectClass( result, DirectoryImporterConstants.ObjectClassContainer )
					|| IsCorrectObjectClass( result, DirectoryImporterConstants.ObjectClassGroup )
					|| IsCorrectObjectClass( result, DirectoryImporterConstants.ObjectClassOU )
					|| IsCorrectObjectClass( result, DirectoryImporterConstants.ObjectClassBuiltinDomain ) )
				&& ValueUtility.IsNotEmptyOrNullString( DirectorySearchHelper.GetADPrimaryGroupFilterString( importItem.FullPath, DirectoryLocation.UserName, DirectoryLocation.DecryptedPassword ) );
		}

		/// <summary>
		/// Processes the search result entry expecting that it is a recursive group.
		/// </summary>
		protected override ImportItemCollection ProcessSearchResultAsRecursiveGroup( ImportItem currentImportItem, DirectoryAsyncSearchResult result )
		{
			var importItemCollection = new ImportItemCollection();

			//create a recursive group item and add it to the collection
			ImportItem recursiveItem = BuildRecursiveItem( currentImportItem, result.Path );

			// Renaming the item to the marker name is what later makes ResolveFilterMarkers drop
			// the incremental clause for this item.
			if( IsRecentlyModified( result ) )
			{
				recursiveItem.Name = DirectoryImporterConstants.RecentlyModifiedItem;
			}

			if( IsRecursiveGroup( result, recursiveItem ) )
			{
				importItemCollection.Add( recursiveItem );
			}

			return importItemCollection;
		}

		private bool IsRecentlyModified( DirectoryAsyncSearchResult result )
		{
			// This is an ordinal compare with no case option, unlike the case-insensitive compare
			// in CalculateGroupFilter.
			return string.Compare( this.GetResultUpdateDate( result ), DirectoryLocation.IncrementalImportCookie ) >= 0;
		}

		/// <summary>
		/// Determines whether the item represents a user.
		/// </summary>
		/// <param name="result">The result.</param>
		/// <returns>
		///   <c>true</c> if the item represents a user; otherwise, <c>false</c>.
		/// </returns>
		protected override bool IsResultUser( DirectoryAsyncSearchResult result )
		{
			// The cookie is updated for every result checked, including those that are then
			// rejected as non-users.
			UpdateIncrementalCookie( this.GetResultUpdateDate( result ) );
			return IsCorrectSAMAccount( result ) && IsCorrectObjectClass( result, DirectoryImporterConstants.ObjectClassUser );
		}

		private bool IsCorrectSAMAccount( DirectoryAsyncSearchResult result )
		{
			if( result.SearchResultEntry == null )
			{
				return false;
			}

			// The attribute name is lowercased before the lookup, so the lookup depends on the
			// attribute collection using lowercase keys.
			DirectoryAttribute samAccount = result.SearchResultEntry.Attributes[DirectoryImporterConstants.PropertyNameSAMAccountName.ToLower()];

			return ( samAccount != null ) && ( samAccount.Count > 0 );
		}

		/// <summary>
		/// Fetches the schema.
		/// </summary>
		/// <returns></returns>
		public static StringList FetchSchema( DirectoryLocation directoryLocation )
		{
			try
			{
				if( directoryLocation.UseAnonymousAuthentication )
				{
					// With anonymous authentication a copy with checked credentials is used,
					// because reading the schema needs a directory context.
					directoryLocation = directoryLocation.CloneWithCredentialsCheck();
				}
				DirectoryContext directoryContext = DirectorySearchHelper.GetDirectoryContext( DirectoryContextType.DirectoryServer
					, DirectorySearchHelper.GetADServerName( directoryLocation )
					, directoryLocation.UserName
					, directoryLocation.DecryptedPassword );
				using ActiveDirectorySchemaClass schema = ActiveDirectorySchemaClass.FindByName( directoryContext, DirectoryImporterConstants.ObjectClassUser );

				// Get the attribute name for every attribute.
				var schemaAttributes = new StringList();

				foreach( ActiveDirectorySchemaProperty attribute in schema.GetAllProperties() )
				{
					schemaAttributes.Add( attribute.Name );
				}

				//sort
				schemaAttributes.Sort( StringComparer.CurrentCultureIgnoreCase );

				return schemaAttributes;
			}
			catch( Exception e )
			{
				// Any failure, such as an unreachable server or the user class not being found,
				// returns an empty list instead of throwing.
				Log.Error( e, "Fetching schema for ActiveDirectory" );
				return new StringList();
			}
		}
	}
}
