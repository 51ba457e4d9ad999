/*
 * Loads the directory import locations from the component's configuration into a
 * DirectoryLocationCollection as soon as an instance is built, and writes that collection back on
 * save. A location list subsection maps each location name to its enabled flag. A sibling
 * subsection of the same name holds that location's settings, its user and technician import items
 * and its field mappings. Saving rebuilds the list from the in-memory collection and rewrites each
 * location's subsection through SaveLocation, SaveImportItems and SaveFields. Bad entries are
 * logged and skipped or given defaults rather than stopping the load. On save, optional field
 * attributes are left out when they hold the value the loader assumes when they are absent.
 */
using System;
using TrackIt.Core.BOM.SystemLog;
using TrackIt.Core.Configuration;
using TrackIt.Core.SystemLog;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;
using TrackIt.Utility.Encryption;

namespace TrackIt.Core.DirectoryImporter
{
	public class DirectoryLocationConfiguration : ConfigurationDataHandler
	{
		#region Constants

		#region Location

		private const string _directoryType = "directoryType";
		private const string _incrementalImport = "incrementalImport";
		private const string _incrementalImportCookie = "incrementalImportCookie";
		private const string _isEnabled = "isEnabled";
		private const string _location = "location";
		/// <summary>
		/// Pattern for the names given to unnamed locations on save, filled with a running count,
		/// e.g. location0, location1.
		/// </summary>
		private const string _locationFormat = "location{0}";
		private const string _locationList = "locationList";
		private const string _password = "password";
		private const string _scriptPath = "scriptPath";
		/// <summary>
		/// Name of the subsection under the component root that holds the location list and one
		/// subsection per location.
		/// </summary>
		private const string _sectionName = "DirectoryLocation";
		private const string _username = "username";
		private const string _userObjectClass = "userObjectClass";
		private const string _shouldPrependDomainName = "shouldPrependDomainName";
		private const string _fetchAllSchemaFields = "fetchAllSchemaFields";
		private const string _skipExtraValidation = "skipExtraValidation";

		#endregion

		#region Import items

		private const string _licenseAllocationType = "licenseAllocationType";
		/// <summary>
		/// Item parameter names are made from position on save; the loader ignores these names and
		/// reads only the attributes.
		/// </summary>
		private const string _itemFormat = "item{0}";
		private const string _itemName = "itemName";
		private const string _itemPath = "itemPath";
		private const string _userItemsSectionName = "UserImportItems";
		private const string _technicianItemsSectionName = "TechnicianImportItems";

		#endregion

		#region Import Fields
		/// <summary>
		/// Public so that DirectoryMappingConfiguration can read field subsections with the same
		/// names through BuildImportFields.
		/// </summary>
		public const string TechnicianFieldsSectionName = "TechnicianFields";
		public const string UserFieldsSectionName = "UserFields";
		private const string _objectClass = "objectClass";
		private const string _defaultValue = "defaultValue";
		private const string _externalName = "externalName";
		private const string _externalNameFallback = "externalNameFallback";
		private const string _columnName = "columnName";
		private const string _isKeyField = "isKeyField";
		private const string _isVisible = "isVisible";
		private const string _metadataId = "metadataId";
		private const string _isMappingEnabled = "isMappingEnabled";
		private const string _useOnCreation = "useOnCreation";

		#endregion

		/// <summary>
		/// Key into the base class's update flags that marks this handler's locations as changed.
		/// </summary>
		private const string DirectoryLocationConfigurationKey = "DirectoryLocationConfigurationKey";
		/// <summary>
		/// Metadata id passed to the system log entry that Save writes for changes made by a user.
		/// </summary>
		private const int ConfigurationChangedMetadataId = 7074;

		#endregion

		#region Member variables

		private DirectoryLocationCollection _directoryLocations;

		#endregion

		#region Properties

		/// <summary>
		/// Replacing the whole list sets the update flag, but editing the returned list in place
		/// does not, which is why Save sets the flag itself.
		/// </summary>
		public DirectoryLocationCollection DirectoryLocations
		{
			set
			{
				_directoryLocations = value;
				ConfigurationUpdateFlags[DirectoryLocationConfigurationKey] = true;
			}
			// Created on first use, so callers get an empty list rather than null when nothing was
			// loaded.
			get { return _directoryLocations ?? (_directoryLocations = new DirectoryLocationCollection()); }
		}

		/// <summary>
		/// The getter adds a default location when the list is empty, so a read always returns an
		/// entry. The setter replaces index 0 and needs at least one entry, because the list
		/// indexer throws on an empty list.
		/// </summary>
		public DirectoryLocation FirstDirectoryLocation
		{
			set
			{
				DirectoryLocations[0] = value;
				ConfigurationUpdateFlags[DirectoryLocationConfigurationKey] = true;
			}
			get
			{
				if (DirectoryLocations.Count == 0)
				{
					DirectoryLocations.Add(new DirectoryLocation());
				}

				return DirectoryLocations[0];
			}
		}

		#endregion

		#region Additional Functions

		/// <summary>
		/// Leaves the list empty when the section or its location list is absent. Each list
		/// parameter's key names the per-location subsection, and its value is the enabled flag. A
		/// value that is not a string parameter or does not parse as a boolean counts as enabled:
		/// "False" disables a location, while "no" leaves it enabled. The key also becomes the
		/// location's Name, which SaveChangesCore reuses as the stored name.
		/// </summary>
		private void BuildLocationsList()
		{
			var section = ComponentRootSection.GetSubsection(_sectionName);
			if (section == null)
				return;

			var locationList = section.GetSubsection(_locationList);
			if (locationList != null)
			{
				//Iterate over all of the locations in the location list
				foreach (var locationParameter in locationList.GetParameters())
				{
					bool enabled;
					var stringParameter = locationParameter.Value as StringConfigurationParameter;

					if (stringParameter == null || !bool.TryParse(stringParameter.Value, out enabled))
					{
						enabled = true;
					}

					var directoryLocation = BuildLocation(section.GetSubsection(locationParameter.Key));
					if (directoryLocation != null)
					{
						directoryLocation.Name = locationParameter.Key;
						directoryLocation.IsEnabled = enabled;
						DirectoryLocations.Add(directoryLocation);
					}
				}
			}
		}

		/// <summary>
		/// Starts from a default location (Active Directory, anonymous) and returns it unchanged
		/// when the subsection is missing. Any exception, such as Enum.Parse rejecting an absent or
		/// unknown directoryType, is logged and the location built so far is returned, so a bad
		/// entry still yields a location.
		/// </summary>
		private static DirectoryLocation BuildLocation(ConfigurationSection locationSection)
		{
			DirectoryLocation directoryLocation = new DirectoryLocation();
			if (locationSection != null)
			{
				try
				{
					var importDirectoryType = (DirectoryType)Enum.Parse(typeof(DirectoryType), locationSection.GetStringParameterValue(_directoryType));
					var location = locationSection.GetStringParameterValue(_location);
					var userName = locationSection.GetStringParameterValue(_username);
					var encryptedPassword = locationSection.GetStringParameterValue(_password);
					var userObjectClass = locationSection.GetStringParameterValue(_userObjectClass);
					var scriptPath = locationSection.GetStringParameterValue(_scriptPath);
					var incrementalImportCookie = locationSection.GetStringParameterValue(_incrementalImportCookie);

					bool incrementalImport;
					if (!bool.TryParse(locationSection.GetStringParameterValue(_incrementalImport), out incrementalImport))
						incrementalImport = false;

					bool shouldPrependDomainName;
					// A missing value means true, which overrides the constructor's AD-only
					// default. SaveLocation writes this key only for Active Directory, so a non-AD
					// location whose key was never written loads with true.
					if (!bool.TryParse(locationSection.GetStringParameterValue(_shouldPrependDomainName), out shouldPrependDomainName))
						shouldPrependDomainName = true;

					bool fetchAllSchemaFields;
					if (!bool.TryParse(locationSection.GetStringParameterValue(_fetchAllSchemaFields), out fetchAllSchemaFields))
						fetchAllSchemaFields = false;

					bool skipExtraValidation;
					if (!bool.TryParse(locationSection.GetStringParameterValue(_skipExtraValidation), out skipExtraValidation))
						skipExtraValidation = false;

					// Null is passed as the password and RawPassword is set next, so the stored
					// value is kept as it is instead of going through DecryptedPassword's
					// encryption.
					directoryLocation = new DirectoryLocation(importDirectoryType, location, userName, null, userObjectClass);
					directoryLocation.RawPassword = encryptedPassword;
					directoryLocation.IncrementalImport = incrementalImport;
					directoryLocation.IncrementalImportCookie = incrementalImportCookie;
					// An empty or missing user name means anonymous authentication, matching
					// SaveLocation, which stores no credentials in that case.
					directoryLocation.UseAnonymousAuthentication = ValueUtility.IsEmptyOrNullString(userName);
					// A missing item or field subsection gives an empty collection, because the
					// builders return an empty collection for a null section.
					directoryLocation.UserItems = BuildImportItems(locationSection.GetSubsection(_userItemsSectionName), ItemType.User);
					directoryLocation.TechnicianItems = BuildImportItems(locationSection.GetSubsection(_technicianItemsSectionName), ItemType.Technician);
					directoryLocation.UserFields = BuildImportFields(locationSection.GetSubsection(UserFieldsSectionName));
					directoryLocation.TechnicianFields = BuildImportFields(locationSection.GetSubsection(TechnicianFieldsSectionName));
					directoryLocation.ScriptPath = scriptPath;
					directoryLocation.ShouldPrependDomainName = shouldPrependDomainName;
					directoryLocation.FetchAllSchemaFields = fetchAllSchemaFields;
					directoryLocation.SkipExtraValidation = skipExtraValidation;
				}
				catch (Exception ex)
				{
					Log.Error(ex, "Building location");
				}
			}
			return directoryLocation;
		}

		/// <summary>
		/// Builds one ImportField per parameter in the section, using the parameter key as the
		/// field name. A field whose attributes throw while being read is logged and left out, and
		/// the rest still load. A null section gives an empty collection.
		/// </summary>
		public static ImportFieldCollection BuildImportFields(ConfigurationSection fieldsSection)
		{
			var importFields = new ImportFieldCollection();
			if (fieldsSection != null)
			{
				//Iterate over all of the fields in the section
				foreach (var fieldParameter in fieldsSection.GetParameters())
				{
					var importFieldConfigurationParameter = fieldParameter.Value;
					try
					{
						var columnName = importFieldConfigurationParameter.GetAttributeValue(_columnName);
						var externalName = importFieldConfigurationParameter.GetAttributeValue(_externalName);
						var externalNameFallback = importFieldConfigurationParameter.GetAttributeValue(_externalNameFallback);
						var defaultValue = importFieldConfigurationParameter.GetAttributeValue(_defaultValue);

						// Missing or unparsable booleans fall back to the same values SaveFields
						// treats as not worth writing: isVisible true, and useOnCreation,
						// isKeyField and isMappingEnabled false.
						bool isKeyField;
						if (!bool.TryParse(importFieldConfigurationParameter.GetAttributeValue(_isKeyField), out isKeyField))
							isKeyField = false;

						bool isVisible;
						if (!bool.TryParse(importFieldConfigurationParameter.GetAttributeValue(_isVisible), out isVisible))
							isVisible = true;

						bool useOnCreation;
						if (!bool.TryParse(importFieldConfigurationParameter.GetAttributeValue(_useOnCreation), out useOnCreation))
							useOnCreation = false;

						bool isMappingEnabled;
						if (!bool.TryParse(importFieldConfigurationParameter.GetAttributeValue(_isMappingEnabled), out isMappingEnabled))
							isMappingEnabled = false;

						// -1 stands for no metadata id; SaveFields skips writing the attribute in
						// that case, so it loads back as -1.
						int metadataId;
						if (!int.TryParse(importFieldConfigurationParameter.GetAttributeValue(_metadataId), out metadataId))
							metadataId = -1;

						importFields.Add(new ImportField(fieldParameter.Key, columnName, externalName, externalNameFallback, defaultValue, isKeyField, isMappingEnabled, isVisible, useOnCreation, metadataId));
					}
					catch (Exception ex)
					{
						Log.Error(ex, "Building import fields list");
					}
				}
			}
			return importFields;
		}

		/// <summary>
		/// Builds the items of one kind from the section's parameters, ignoring their names. The
		/// objectClass attribute must parse as a DirectoryObjectClass. If it does not, or if a
		/// license allocation type is present but unknown, Enum.Parse throws and only that item is
		/// logged and skipped.
		/// </summary>
		private static ImportItemCollection BuildImportItems(ConfigurationSection itemsSection, ItemType importItemType)
		{
			var importItems = new ImportItemCollection();
			if (itemsSection != null)
			{
				//Iterate over all of the items in the section
				foreach (var itemParameter in itemsSection.GetParameters())
				{
					var importItemConfigurationParameter = itemParameter.Value;

					try
					{
						var objectClass = (DirectoryObjectClass)Enum.Parse(typeof(DirectoryObjectClass), importItemConfigurationParameter.GetAttributeValue(_objectClass));
						var path = importItemConfigurationParameter.GetAttributeValue(_itemPath);
						var name = importItemConfigurationParameter.GetAttributeValue(_itemName);

						// An empty or missing licenseAllocationType gives SelfService.
						var licenseAllocationType = LicenseAllocationType.SelfService;
						var licenseAllocationValue = importItemConfigurationParameter.GetAttributeValue(_licenseAllocationType);
						if (!ValueUtility.IsEmptyOrNullString(licenseAllocationValue))
							licenseAllocationType = (LicenseAllocationType)Enum.Parse(typeof(LicenseAllocationType), licenseAllocationValue);

						importItems.Add(CreateImportItem(importItemType, objectClass, name, path, licenseAllocationType));
					}
					catch (Exception ex)
					{
						Log.Error(ex, "Building user import items");
					}
				}
			}
			return importItems;
		}

		/// <summary>
		/// Chooses the concrete item class from the item type; any other item type returns null.
		/// </summary>
		private static ImportItem CreateImportItem(ItemType importItemType, DirectoryObjectClass objectClass, string name, string path, LicenseAllocationType licenseAllocationType)
		{
			switch (importItemType)
			{
				default:
					return null;
				case ItemType.User:
					return new UserImportItem(objectClass, name, path, licenseAllocationType);
				case ItemType.Technician:
					return new TechnicianImportItem(objectClass, name, path, licenseAllocationType);
			}
		}

		#endregion

		#region Construction and Finalization

		/// <summary>
		/// Builds from the namespace name and loads the locations at once, so a new instance
		/// already reflects the stored configuration.
		/// </summary>
		public DirectoryLocationConfiguration()
			: base(typeof(DirectoryLocationConfiguration).Namespace)
		{
			BuildLocationsList();
		}

		#endregion

		#region ConfigurationDataHandler implementation

		/// <summary>
		/// Rebuilds the location list and each location's subsection from the in-memory collection,
		/// then hands the section to the latest root section. An exception is logged and not
		/// rethrown; if it happens before the last step, the latest root section does not receive
		/// the rebuilt section.
		/// </summary>
		protected override void SaveChangesCore(ConfigurationSection latestComponentRootSection)
		{
			try
			{
				var section = GetOrCreateSubsection(ComponentRootSection, _sectionName);
				var locationListSection = GetOrCreateSubsection(section, _locationList);
				// The list is written anew, so removed locations are not loaded again.
				locationListSection.DeleteAllParameters();

				var counter = 0;
				foreach (var location in _directoryLocations)
				{
					var formattedName = location.Name;
					//If the name isn't set then ensure the stored
					//name will be unique.
					if (string.IsNullOrEmpty(formattedName))
					{
						// The counter advances only for unnamed locations: for names "Main", "",
						// "" the stored names are Main, location0 and location1.
						formattedName = string.Format(_locationFormat, counter++);
					}

					// Stores the enabled flag as True or False text, which BuildLocationsList
					// reads back with bool.TryParse.
					locationListSection.SetParameterValue(formattedName, location.IsEnabled.ToString());

					var locationSection = GetOrCreateSubsection(section, formattedName);
					SaveLocation(locationSection, location);
				}

				latestComponentRootSection.SetSubsection(section);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Saving DirectoryImporter configuration");
			}
		}

		/// <summary>
		/// Writes one location's settings, then its items and fields, into its own subsection. The
		/// password is written in its stored, already-encrypted form.
		/// </summary>
		private static void SaveLocation(ConfigurationSection locationSection, DirectoryLocation location)
		{
			locationSection.SetParameterValue(_directoryType, location.DirectoryType.ToString());
			locationSection.SetParameterValue(_location, location.Location);

			if (location.UseAnonymousAuthentication)
			{
				// Anonymous locations have their credentials removed from the section, so none are
				// kept for them.
				locationSection.DeleteParameter(_username);
				locationSection.DeleteParameter(_password);
			}
			else
			{
				locationSection.SetParameterValue(_username, location.UserName);
				//NOTE: we should keep the password encrypted in the config
				// we should not decrypt the password to save it in the config
				locationSection.SetParameterValue(_password, location.RawPassword);
			}

			locationSection.SetParameterValue(_userObjectClass, location.UserObjectClass);
			locationSection.SetParameterValue(_incrementalImport, location.IncrementalImport.ToString());

			//Only set for AD so that non-AD configurations keep the current value
			if (location.DirectoryType == DirectoryType.ActiveDirectory)
				locationSection.SetParameterValue(_shouldPrependDomainName, location.ShouldPrependDomainName.ToString());

			locationSection.SetParameterValue(_fetchAllSchemaFields, location.FetchAllSchemaFields.ToString());
			locationSection.SetParameterValue(_skipExtraValidation, location.SkipExtraValidation.ToString());

			// When incremental import is off, the cookie parameter is left untouched rather than
			// cleared.
			if (location.IncrementalImport)
				locationSection.SetParameterValue(_incrementalImportCookie, location.IncrementalImportCookie);

			locationSection.SetParameterValue(_scriptPath, location.ScriptPath);

			// Items and fields each go into their own subsection, named as BuildLocation expects
			// when loading.
			SaveImportItems(GetOrCreateSubsection(locationSection, _userItemsSectionName), location.UserItems);
			SaveImportItems(GetOrCreateSubsection(locationSection, _technicianItemsSectionName), location.TechnicianItems);
			SaveFields(GetOrCreateSubsection(locationSection, UserFieldsSectionName), location.UserFields);
			SaveFields(GetOrCreateSubsection(locationSection, TechnicianFieldsSectionName), location.TechnicianFields);
		}

		/// <summary>
		/// Writes each field under its FieldName as the parameter name, with its properties as
		/// attributes, the reverse of BuildImportFields. An exception is logged and stops writing
		/// the remaining fields.
		/// </summary>
		private static void SaveFields(ConfigurationSection fieldsSection, ImportFieldCollection fields)
		{
			try
			{
				// Clearing first keeps fields removed from the collection from staying in the
				// section.
				fieldsSection.DeleteAllParameters();
				foreach (var field in fields)
				{
					var parameterName = field.FieldName;
					SetStringAttributeValue(fieldsSection, parameterName, _columnName, field.ColumnName);
					SetStringAttributeValue(fieldsSection, parameterName, _externalName, field.ExternalName);
					SetStringAttributeValue(fieldsSection, parameterName, _externalNameFallback, field.ExternalNameFallback);
					SetStringAttributeValue(fieldsSection, parameterName, _defaultValue, field.DefaultValue);
					SetStringAttributeValue(fieldsSection, parameterName, _isKeyField, field.IsKeyField.ToString());
					SetStringAttributeValue(fieldsSection, parameterName, _isMappingEnabled, field.IsMappingEnabled.ToString());

					//Other properties are by default true and need not be stored, unless explicitly set to false
					if (!field.IsVisible)
						SetStringAttributeValue(fieldsSection, parameterName, _isVisible, field.IsVisible.ToString());
					// Written only when true; a missing value loads back as false.
					if (field.UseOnCreation)
						SetStringAttributeValue(fieldsSection, parameterName, _useOnCreation, field.UseOnCreation.ToString());
					// -1 is the loader's value for a missing id, so it is not written.
					if (field.MetadataId != -1)
						SetStringAttributeValue(fieldsSection, parameterName, _metadataId, field.MetadataId.ToString());
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Saving import fields");
			}
		}

		/// <summary>
		/// Clears the section, then writes each item as item0, item1 and so on in collection order.
		/// The names only need to differ from each other, since the loader ignores them.
		/// </summary>
		private static void SaveImportItems(ConfigurationSection itemsSection, ImportItemCollection items)
		{
			try
			{
				itemsSection.DeleteAllParameters();
				var counter = 0;
				foreach (var item in items)
				{
					var parameterName = string.Format(_itemFormat, counter++);

					itemsSection.SetParameterAttributeValue(parameterName, _objectClass, item.ObjectClass.ToString());
					itemsSection.SetParameterAttributeValue(parameterName, _itemPath, item.FullPath);
					itemsSection.SetParameterAttributeValue(parameterName, _itemName, item.Name);
					itemsSection.SetParameterAttributeValue(parameterName, _licenseAllocationType, item.LicenseAllocation.ToString());
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Saving technician items");
			}
		}

		/// <summary>
		/// Null or empty values are not written at all, so an empty string is stored as a missing
		/// attribute.
		/// </summary>
		private static void SetStringAttributeValue(ConfigurationSection section, string parameterName, string attributeName, string attributeValue)
		{
			if (!string.IsNullOrEmpty(attributeValue))
			{
				section.SetParameterAttributeValue(parameterName, attributeName, attributeValue);
			}
		}

		/// <summary>
		/// Sets the update flag before SaveChanges so that edits made in place on the locations are
		/// marked as changes.
		/// </summary>
		public void Save(bool isInvokedByUser)
		{
			ConfigurationUpdateFlags[DirectoryLocationConfigurationKey] = true;
			SaveChanges();

			if (isInvokedByUser)
			{
				// Only changes made by a user add a configuration-modified entry to the system
				// log.
				SystemLogHelper.Create(BOM.SystemLog.Context.Configuration, BOM.SystemLog.EventType.Modified, ConfigurationChangedMetadataId);
			}
		}

		#endregion
	}
}
