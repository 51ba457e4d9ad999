/*
 * Provides static helpers around a directory import run. Location and import settings are read
 * through a new configuration manager on every call, readers are built through the factory, and a
 * location is checked (configured, enabled, has items, passes a connection test) before
 * processing. During a run, each object's outcome is counted into a DirectoryImportState through
 * UpdateImportStateResult, and LogImportResults then writes the counters plus padded,
 * separator-delimited tables of old and new user and technician values to the system log.
 * ValidateFieldMappings sets each field's IsMappingValid flag from the fetched schema, and the
 * table formatting later reads that flag to print an invalid-mapping label.
 */
namespace TrackIt.Core.DirectoryImporter
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Text;
	using System.IO;

	using TrackIt.Core.BOM.SystemLog;
	using TrackIt.Core.Configuration;
	using TrackIt.Core.Localization;
	using TrackIt.Core.SystemLog;
	using TrackIt.Utility.Common.Logging;
	using TrackIt.Utility.Common;

	/// <summary>
	/// Contains logic to manage functionality of the directory import.
	/// </summary>
	public class DirectoryImportManager
	{
		/// <summary>
		/// Ids of localized metadata entries used as system log titles, detail texts, table
		/// captions and labels; this class only passes them on to the localizer and
		/// SystemLogHelper.
		/// </summary>
		private const int ImportResultsMetadataId = 7059;
		private const int ImportResultsDetailsMetadataId = 7089;
		private const int OldUserValuesMetadataId = 7203;
		private const int NewUserValuesMetadataId = 7204;
		private const int OldTechnicianValuesMetadataId = 7205;
		private const int NewTechnicianValuesMetadataId = 7206;
		private const int LocationValidationErrorMetadataId = 7208;
		private const int LocationValidationErrorDetailsMetadataId = 7209;
		private const int ScriptLoadErrorMetadataId = 7220;
		private const int ScriptLoadErrorDetailsMetadataId = 7221;
		private const int IdColumnMetadataId = 7226;
		private const int InvalidMappingId = 7261;
		/// <summary>
		/// Filled on the first read of InvalidMappingLabel and reused afterwards.
		/// </summary>
		private static string _invalidMappingLabel;
		private const int SchemaRetrievalProblemMetadataId = 7265;

		private static string InvalidMappingLabel
		{
			get
			{
				// A null label from the localizer leaves the field null, so the lookup is repeated
				// on the next read.
				if (_invalidMappingLabel == null)
				{
					_invalidMappingLabel = Localizer.GetLabelLocalized(InvalidMappingId);
				}
				return _invalidMappingLabel;
			}
		}

		/// <summary>
		/// Default localizer, fetched on first use and kept for the rest of the process.
		/// </summary>
		private static ILocalizer _localizer;

		/// <summary>
		/// Gets a localizer in which this lives.
		/// </summary>
		private static ILocalizer Localizer
		{
			get
			{
				if (_localizer == null)
				{
					_localizer = TrackIt.Core.Localization.Localization.GetDefaultLocalizer();
				}
				return _localizer;
			}
		}

		/// <summary>
		/// Retrieves the directory locations collection from the configuration.
		/// </summary>
		/// <returns>The directory locations collection.</returns>
		public static DirectoryLocationCollection GetAllDirectoryLocations()
		{
			// A new configuration manager is created on each call rather than being held by this
			// class.
			var configurationMgr = new DirectoryImporterConfigurationManager();
			var locationConfiguration = configurationMgr.LocationConfiguration;
			return locationConfiguration.DirectoryLocations;
		}

		/// <summary>
		/// Retrieves the import settings configuration by which the import process will be performed.
		/// </summary>
		/// <returns>The file by which the processing will be performed.</returns>
		public static ImportSettings GetImportSettings()
		{
			var configurationMgr = new DirectoryImporterConfigurationManager();
			var importConfiguration = configurationMgr.ImportConfiguration;
			return importConfiguration.ImportSettings;
		}

		/// <summary>
		/// Performs create of reader of directory objects by a given directory location.
		/// </summary>
		/// <param name="directoryLocation">The directory location by which the reader will be discovered.</param>
		/// <returns>The reader of directory objects by a configuration of a given directory location.</returns>
		public static DirectoryReaderBase CreateReader(DirectoryLocation directoryLocation)
		{
			// The factory resolves the reader class from the directory-type mapping and returns
			// null when the mapping or the class is missing, so callers must check the result.
			return DirectoryReaderFactory.GetInstance(directoryLocation);
		}

		/// <summary>
		/// Performs create of reader of directory objects by an override filter and a given directory location.
		/// </summary>
		/// <param name="directoryLocation">The directory location by which the reader will be discovered.</param>
		/// <param name="filter">The filter which would be used instead of the filter in a given directory location.</param>
		/// <returns>The reader of directory objects by a configuration of a given directory location whose filter is overriden.</returns>
		public static DirectoryReaderBase CreateReader(DirectoryLocation directoryLocation, string filter)
		{
			return DirectoryReaderFactory.GetInstance(directoryLocation, filter);
		}
		
		/// <summary>
		/// Returns list of directory properties to use in configuration.
		/// </summary>
		/// <returns> List of directory properties.</returns>
		public static StringList FetchDirectorySchema(DirectoryLocation directoryLocation)
		{
			// Only Active Directory and LDAP locations have schema fetchers. Any other type yields
			// an empty list, which ValidateFieldMappings reports as a failed schema retrieval.
			switch (directoryLocation.DirectoryType)
			{
				case DirectoryType.ActiveDirectory:
					return ActiveDirectoryReader.FetchSchema(directoryLocation);				
				case DirectoryType.LDAP:
					return LDAPReader.FetchSchema(directoryLocation);
				default:
					return new StringList();
			}
		}

		/// <summary>
		/// Determines whether the specified directory location can be processed.
		/// </summary>
		/// <param name="directoryLocation">The directory location to track for a processing.</param>
		/// <returns>A value indicating whether the processing cannot be performed for a specified directory location.</returns>
		public static bool CanProcessLocation(DirectoryLocation directoryLocation)
		{
			// The configuration checks run before the connection test, so a location that is
			// unconfigured, disabled or has no items is rejected without contacting the directory.
			// These rejections go only to the trace log.
			if (ValueUtility.IsEmptyOrNullString(directoryLocation.Location))
			{
				Log.Info("Directory Location is not yet configured. Skipping...");
				return false;
			}
			if (!directoryLocation.IsEnabled)
			{
				Log.Info("Directory Location '{0}' is disabled. Skipping...", directoryLocation.Location);
				return false;
			}
			// A location is skipped only when both the technician and the user item lists are
			// empty; one non-empty list is enough.
			if (directoryLocation.TechnicianItems.Count == 0 && directoryLocation.UserItems.Count == 0)
			{
				Log.Warn("No items configured for import for location {0}. Skipping...", directoryLocation.Location);
				return false;
			}

			// Only a failed connection test is also written to the system log, with the localized
			// reason from ConvertErrorResultToMessage.
			var testResult = DirectorySearchHelper.TestLocationConfiguration(directoryLocation);
			if (testResult != TestLocationConfigurationResult.ResultSuccess)
			{
				Log.Error("Location configuration validation failed with result '{0}'.", testResult);
				SystemLogHelper.Create(Context.BusinessLogic, EventType.Error, LocationValidationErrorMetadataId, LocationValidationErrorDetailsMetadataId,
									   directoryLocation.Location, ConvertErrorResultToMessage(testResult));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Maps a test result to its localized message id. Results not listed in the switch keep -1
		/// and produce an empty string rather than a lookup.
		/// </summary>
		private static string ConvertErrorResultToMessage(TestLocationConfigurationResult result)
		{
			int labelId = -1;
			switch (result)
			{
				case TestLocationConfigurationResult.ResultSuccess:
					labelId = DirectoryImporterConstants.LoginTestSucceededMessageId;
					break;
				case TestLocationConfigurationResult.ResultBadUserObjectClass:
					labelId = DirectoryImporterConstants.LoginTestFailedBadUserClassMessageId;
					break;
				case TestLocationConfigurationResult.ResultAuthenticationFailed:
					labelId = DirectoryImporterConstants.LoginTestAuthenticationFailedMessageId;
					break;
				case TestLocationConfigurationResult.ResultAnonymousAuthenticationFailed:
					labelId = DirectoryImporterConstants.LoginTestAnonymousAuthenticationFailedMessageId;
					break;
				case TestLocationConfigurationResult.ResultBadServerPath:
					labelId = DirectoryImporterConstants.LoginTestBadServerPathMessageId;
					break;
				case TestLocationConfigurationResult.ResultServerConnectionFailed:
					labelId = DirectoryImporterConstants.LoginTestServerConnectionFailedMessageId;
					break;
				case TestLocationConfigurationResult.ResultBadDomainName:
					labelId = DirectoryImporterConstants.LoginTestBadDomainNameMessageId;
					break;
				case TestLocationConfigurationResult.ResultInvalidUsernameFormat:
					labelId = DirectoryImporterConstants.LoginTestInvalidUsernameFormatMessageId;
					break;
			}
			if (labelId != -1)
			{
				return Localizer.GetLabelLocalized(labelId);
			}
			return string.Empty;
		}


		/// <summary>
		/// Attempts to read script text from a specifed location.
		/// </summary>
		/// <param name="directoryLocation">The directory location from which to read the script.</param>
		public static string LoadScriptText(DirectoryLocation directoryLocation)
		{
			// Returns null for a null location, an empty path, a missing file or a read failure,
			// so a null result cannot tell "no script" apart from "script unreadable".
			if (directoryLocation == null)
			{
				return null;
			}
			var scriptPath = directoryLocation.ScriptPath;
			string scriptText = null;
			if (ValueUtility.IsNotEmptyOrNullString(scriptPath) &&
				 File.Exists(scriptPath))
			{
				try
				{
					// StreamReader with no encoding argument reads UTF-8 by default and switches
					// encoding when it detects a byte-order mark.
					using (TextReader tr = new StreamReader(scriptPath))
					{
						scriptText = tr.ReadToEnd();
					}
				}
				catch (Exception ex)
				{
					Log.Error(ex, "Retrieving script text for '{0}'", scriptPath);
					SystemLogHelper.Create(Context.BusinessLogic, EventType.Error, ScriptLoadErrorMetadataId, ScriptLoadErrorDetailsMetadataId,
					                       ex.Message);
					// The exception is logged to both logs and swallowed, and the caller only sees
					// null.
					scriptText = null;
				}
				
			}
			return scriptText;
		}

		/// <summary>
		/// Updates the import state result by increasing the value for a specified result type.
		/// </summary>
		/// <param name="state">The import state to track information for.</param>
		/// <param name="result">The result to track.</param>
		/// <param name="isUser">A value indicating whether the object is a user or a technician to categorize the result.</param>
		public static void UpdateImportStateResult(DirectoryImportState state, DirectoryObjectProcessResult result, bool isUser)
		{
			// Incremented for every call, including result values the switch does not list, so
			// TotalProcessed can exceed the sum of the category counters.
			state.TotalProcessed = state.TotalProcessed + 1;
			switch (result)
			{
				case DirectoryObjectProcessResult.Duplicate:
					state.DuplicateImports = state.DuplicateImports + 1;
					break;
				case DirectoryObjectProcessResult.Failed:
					state.FailedImports = state.FailedImports + 1;
					break;
				case DirectoryObjectProcessResult.SkippedDisabled:
					state.DisabledImports = state.DisabledImports + 1;
					break;
				case DirectoryObjectProcessResult.SkippedUnchanged:
					state.UnchangedImports = state.UnchangedImports + 1;
					break;
				case DirectoryObjectProcessResult.SkippedVBScript:
					state.SkippedVBScript = state.SkippedVBScript + 1;
					break;
				case DirectoryObjectProcessResult.Updated:
					// Only Updated and Created are split by user versus technician; every other
					// category is shared by both kinds.
					if (isUser)
					{
						state.UpdatedUsers = state.UpdatedUsers + 1;
					}
					else
					{
						state.UpdatedTechnicians = state.UpdatedTechnicians + 1;
					}
					break;
				case DirectoryObjectProcessResult.Created:
					if (isUser)
					{
						state.CreatedUsers = state.CreatedUsers + 1;
					}
					else
					{
						state.CreatedTechnicians = state.CreatedTechnicians + 1;
					}
					break;
			}
		}

		/// <summary>
		/// Logs the import results into the system log.
		/// </summary>
		/// <param name="directoryLocation">The directory location by which the import was done.</param>
		/// <param name="state">The state from which the import results are retrieved.</param>
		/// <param name="isRequestedCycle">
		/// A value indicating whether the import cycle was requested or occurred because of a scheduling. 
		/// </param>
		public static void LogImportResults(DirectoryLocation directoryLocation, DirectoryImportState state, bool isRequestedCycle)
		{
			// Failed imports are not part of the ignored total. Example: 10 processed, 3 skipped
			// by script, 2 disabled, 0 duplicates and 5 unchanged give totalIgnored 5 and
			// skippedAll true.
			var totalIgnored = state.SkippedVBScript + state.DisabledImports + state.DuplicateImports;
			var skippedAll = state.TotalProcessed == totalIgnored + state.UnchangedImports;
			// An all-skipped scheduled cycle is logged only when verbose logging is on. Because of
			// short-circuiting, the settings are read only when the cycle was not requested and
			// nothing was changed.
			var logImportResults = isRequestedCycle || !skippedAll || GetImportSettings().ImportResultsVerboseLogging;
			if (logImportResults)
			{
				// Sections are appended in the order new users, old users, new technicians, old
				// technicians. An empty section is null, and StringBuilder treats a null string as
				// empty in both the constructor and Append.
				StringBuilder detailsValue = new StringBuilder(GetFormattedObjectValues(ItemType.User, directoryLocation, state.UpdatedObjectValuesMap, NewUserValuesMetadataId));
				detailsValue.Append(GetFormattedObjectValues(ItemType.User, directoryLocation, state.PreviousObjectValuesMap, OldUserValuesMetadataId));
				detailsValue.Append(GetFormattedObjectValues(ItemType.Technician, directoryLocation, state.UpdatedObjectValuesMap, NewTechnicianValuesMetadataId));
				detailsValue.Append(GetFormattedObjectValues(ItemType.Technician, directoryLocation, state.PreviousObjectValuesMap, OldTechnicianValuesMetadataId));

				// The ignored figure is logged as one combined value; the script-skipped, disabled
				// and duplicate counts are not logged separately.
				SystemLogHelper.Create(Context.BusinessLogic, EventType.Information, ImportResultsMetadataId, ImportResultsDetailsMetadataId,
									   new[]
									   {
										   directoryLocation.Location, state.TotalProcessed.ToString(),
										   state.UnchangedImports.ToString(), totalIgnored.ToString(),
										   state.FailedImports.ToString(), state.CreatedTechnicians.ToString(), state.CreatedUsers.ToString(),
										   state.UpdatedTechnicians.ToString(), state.UpdatedUsers.ToString()
									   },
									   detailsValue.ToString());
			}
		}

		/// <summary>
		/// Builds a text table: a blank line, a localized caption, a header row and one row per
		/// object of the requested type. Both maps hold users and technicians together, so rows are
		/// filtered by ItemType, and null is returned when the map is empty or holds no object of
		/// that type.
		/// </summary>
		private static string GetFormattedObjectValues(ItemType itemType, DirectoryLocation directoryLocation, Dictionary<DirectoryObject, StringDictionary> valueMap, int captionMetadataId)
		{
			if (valueMap.Count == 0)
			{
				return null;
			}

			var importSettings = GetImportSettings();
			var isUser = itemType == ItemType.User;
			var fields = isUser ? directoryLocation.UserFields : directoryLocation.TechnicianFields;
			string tableName = isUser ? DirectoryImporterConstants.UserTable : DirectoryImporterConstants.TechnicianTable;
			var nameColumn = isUser ? DirectoryImporterConstants.FullNameColumn : DirectoryImporterConstants.NameColumn;

			var formattedValues = new StringBuilder();

			// Add a caption
			formattedValues.AppendLine();
			formattedValues.AppendLine(Localizer.GetLabelLocalized(captionMetadataId));

			string nameType = null;
			string nameTypeFallback = null;

			// We need to know the lengths of each of the columns to be printed
			Dictionary<string, int> maxColumnLengthMap = CalculateMaxColumnLengths(valueMap, fields, importSettings, nameColumn);

			// Prepare the header row
			formattedValues.Append(ExtendValueUpdateLength(GetLocalizedColumnName(tableName, nameColumn), nameColumn, maxColumnLengthMap));
			// The name column is always printed first, and its header was written just above. This
			// loop therefore only records the name field's external names for sorting and lookup,
			// and appends every other column's header.
			foreach (ImportField field in fields)
			{
				if (field.ColumnName.Equals(nameColumn))
				{
					nameType = field.ExternalName;
					nameTypeFallback = field.ExternalNameFallback;
				}
				else
				{
					formattedValues.AppendFormat("{0}{1}", importSettings.LogValueSeparator,
												 ExtendValueUpdateLength(GetLocalizedColumnName(tableName, field.ColumnName), field.ColumnName, maxColumnLengthMap));
				}
			}
			// The id column is always last and, unlike the other columns, is not padded.
			formattedValues.AppendFormat("{0}{1}", importSettings.LogValueSeparator, Localizer.GetLabelLocalized(IdColumnMetadataId));

			// Populate the content
			int actualImportCount = 0;
			// Rows are sorted by the name field's external name, with its fallback used as the
			// second choice.
			var sortedKeys = new DirectoryObjectCollection(valueMap.Keys);
			sortedKeys.Sort(nameType, nameTypeFallback);
			foreach (DirectoryObject dirObject in sortedKeys)
			{
				if (dirObject.ItemType == itemType)
				{
					formattedValues.AppendLine();
					StringDictionary updatedValues = valueMap[dirObject];

					// The name comes from the stored values first, then from the directory
					// object's external name, then from its fallback. StringDictionary keys are
					// case-insensitive, so the column name's case does not affect the lookup.
					string columnValue = GetColumnValue(null, updatedValues, nameColumn);
					if (ValueUtility.IsEmptyOrNullString(columnValue))
					{
						columnValue = dirObject.GetFieldValue(nameType);
						if (ValueUtility.IsEmptyOrNullString(columnValue))
						{
							columnValue = dirObject.GetFieldValue(nameTypeFallback);
						}
					}

					foreach (ImportField field in fields)
					{
						if (field.ColumnName.Equals(nameColumn))
						{
							// A name already found is only wrapped. Otherwise the field lookup can
							// still yield the invalid-mapping label, or the missing-value string
							// when nothing is found.
							if (!ValueUtility.IsEmptyOrNullString(columnValue))
							{
								columnValue = WrapColumnValue(columnValue, importSettings);
							}
							else
							{
								columnValue = GetWrappedColumnValue(field, updatedValues, nameColumn, importSettings);
							}
							formattedValues.Append(ExtendValueUpdateLength(columnValue, nameColumn, maxColumnLengthMap));
						}
						else
						{
							// The lowercased name is used as the width-map key. That map ignores
							// case, so it also matches the header's original-case key.
							string columnNameLower = field.ColumnName.ToLower();
							string fieldValue = GetWrappedColumnValue(field, updatedValues, columnNameLower, importSettings);
							formattedValues.AppendFormat("{0}{1}", importSettings.LogValueSeparator, ExtendValueUpdateLength(fieldValue, columnNameLower, maxColumnLengthMap));
						}
					}
					formattedValues.AppendFormat("{0}{1}", importSettings.LogValueSeparator, GetWrappedColumnValue(null, updatedValues, DirectoryImporterConstants.IdColumn, importSettings));

					actualImportCount++;
				}
			}
			// Zero rows means the map held only objects of the other type, so no caption or header
			// is emitted for this section.
			if (actualImportCount == 0)
			{
				return null;
			}
			else
			{
				formattedValues.AppendLine();
				return formattedValues.ToString();
			}
		}

		/// <summary>
		/// A key present in the stored values wins even when its value is empty. Otherwise the
		/// invalid-mapping label is returned only for enabled fields that ValidateFieldMappings
		/// marked invalid; in every other case the result is null.
		/// </summary>
		private static string GetColumnValue(ImportField field, StringDictionary updatedValues, string key)
		{
			string value = null;
			if (updatedValues.ContainsKey(key))
			{
				value = updatedValues[key];
			}
			else if (field != null && !field.IsMappingValid && field.IsMappingEnabled)
			{
				value = InvalidMappingLabel;
			}
			return value;
		}

		private static string GetWrappedColumnValue(ImportField field, StringDictionary updatedValues, string key, ImportSettings importSettings)
		{
			return WrapColumnValue(GetColumnValue(field, updatedValues, key), importSettings);
		}

		/// <summary>
		/// An empty or null value becomes the configured missing-value string. A value containing
		/// the separator is enclosed in the wrapper on both sides; for example, with separator ","
		/// and wrapper "'", the value a,b becomes 'a,b'.
		/// </summary>
		private static string WrapColumnValue(string value, ImportSettings importSettings)
		{
			if (ValueUtility.IsEmptyOrNullString(value))
			{
				value = importSettings.MissingValueString;
			}
			else if (value.Contains(importSettings.LogValueSeparator))
			{
				value = string.Format("{0}{1}{0}", importSettings.LogValueWrapper, value);
			}

			return value;
		}

		/// <summary>
		/// Trims the value and pads it to the column width. The width is first raised to the
		/// value's length if that is larger, so text is never truncated. Example: width 5 and "Ann"
		/// give "Ann  ". A column missing from the map reads as 0, so the value's own length
		/// becomes its width.
		/// </summary>
		private static string ExtendValueUpdateLength(string value, string columnName, Dictionary<string, int> maxColumnLengthMap)
		{
			if (value == null)
			{
				value = string.Empty;
			}
			else
			{
				value = value.Trim();	
			}

			int currentMaxLength;
			int valueLength = value.Length;
			maxColumnLengthMap.TryGetValue(columnName, out currentMaxLength);
			if (valueLength > currentMaxLength)
			{
				maxColumnLengthMap[columnName] = valueLength;
			}
			return value.PadRight(maxColumnLengthMap[columnName], ' ');
		}

		/// <summary>
		/// Measures each lowercased column using the same value rules as the rows: stored values
		/// wrapped when they contain the separator, the directory object's external names for the
		/// name column, and otherwise the invalid-mapping label or the missing-value string.
		/// </summary>
		private static Dictionary<string, int> CalculateMaxColumnLengths(Dictionary<DirectoryObject, StringDictionary> updatedObjectValuesMap, 
		                                                                        ImportFieldCollection fields, ImportSettings importSettings,
		                                                                        string nameColumn)
		{
			// Case-insensitive keys let header lookups that use the field's original ColumnName
			// find the lowercased keys stored here.
			var columns = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
			StringDictionary updatedValues;
			string value;
			string columnNameLower;
			
			foreach (var dirObject in updatedObjectValuesMap.Keys)
			{
				updatedValues = updatedObjectValuesMap[dirObject];
				foreach (ImportField field in fields)
				{
					value = null;
					columnNameLower = field.ColumnName.ToLower();
					if (updatedValues.ContainsKey(columnNameLower))
					{
						value = updatedValues[columnNameLower];
						if (!ValueUtility.IsEmptyOrNullString(value) && value.Contains(importSettings.LogValueSeparator))
						{
							value = string.Format("{0}{1}{0}", importSettings.LogValueWrapper, value);
						}
					}
					else if (nameColumn.Equals(columnNameLower, StringComparison.CurrentCultureIgnoreCase))
					{
						// The fallback external name is tried only when the primary one yields
						// null.
						value = dirObject.GetFieldValue(field.ExternalName) ?? dirObject.GetFieldValue(field.ExternalNameFallback);
					}
					if (value == null)
					{
						value = GetWrappedColumnValue(field, updatedValues, columnNameLower, importSettings);
					}

					int valueLength = value.Length;
					int currentMaxLength;
					columns.TryGetValue(columnNameLower, out currentMaxLength);
					if (valueLength > currentMaxLength)
					{
						columns[columnNameLower] = valueLength;
					}
				}
			}

			return columns;
		}

		private static string GetLocalizedColumnName(string tableName, string columnName)
		{
			// The metadata id is derived from the hash of the upper-cased "table.column" text and
			// forced negative. Example: a hash of 12345 becomes -12345, while -7 stays -7.
			string metadataCode = tableName + '.' + columnName;
			int metadataId = metadataCode.ToUpper().GetHashCode();
			if (metadataId > 0)
			{
				metadataId = -1 * metadataId;		//SystemMetadata Id must be negative.
			}
			LocalizedMetadata label = Localizer.GetLocalizedMetadata(metadataId);
			// A metadata id of 0 on the returned label means no localized entry exists, and the
			// raw column name is shown instead.
			if (label.Metadata.Id == 0)
			{
				return columnName;
			}
			return label.Label;
		}

		/// <summary>
		/// Validates mapping fields.
		/// </summary>
		/// <param name="directoryLocation">The location which contains fields mapping to validate.</param>
		public static void ValidateFieldMappings(DirectoryLocation directoryLocation)
		{
			// With SkipExtraValidation set, every field's IsMappingValid flag is left as it was.
			if (!directoryLocation.SkipExtraValidation)
			{
				StringList schema = DirectoryImportManager.FetchDirectorySchema(directoryLocation);
				var schemaMap = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
				// A missing or empty schema is reported, but no flags are changed and the import
				// goes on.
				if (schema == null || schema.Count == 0)
				{
					Log.Warn("Schema retrieval failed. Import will continue, but results could be incorrect");

					SystemLogHelper.Create(Context.BusinessLogic, EventType.Error, SchemaRetrievalProblemMetadataId);
				}
				else
				{
					foreach (string key in schema)
					{
						// Only the keys are used, as a case-insensitive set of schema attribute
						// names.
						schemaMap[key] = null;
					}

					ValidateFieldMappings(directoryLocation.TechnicianFields, schemaMap);
					ValidateFieldMappings(directoryLocation.UserFields, schemaMap);
				}
			}
		}

		private static void ValidateFieldMappings(ImportFieldCollection fields, Dictionary<string, string> schemaMap)
		{
			foreach (ImportField field in fields)
			{
				// A field counts as valid when either its external name or its fallback fully
				// resolves against the schema.
				field.IsMappingValid = IsMappingValid(field.ExternalName, schemaMap) || IsMappingValid(field.ExternalNameFallback, schemaMap);
			}
		}

		private static bool IsMappingValid(string externalName, Dictionary<string, string>schemaMap)
		{
			if (ValueUtility.IsEmptyOrNullString(externalName))
			{
				return false;
			}

			// An external name may join parts with '+'. Bracketed parts are literal text and are
			// not checked; every other part must be a schema attribute. Example: "a+[-]+b" is
			// valid when a and b are in the schema. An empty part, as in "a++b", fails because ""
			// is not a schema key.
			foreach (string part in externalName.Split('+'))
			{
				if (!IsStaticText(part))
				{
					if (!schemaMap.ContainsKey(part))
					{
						return false;
					}
				}
			}
			return true;
		}

		private static bool IsStaticText(string part)
		{
			// A part counts as literal only when it both starts with '[' and ends with ']'; for
			// example, "[]" qualifies but "[x" does not.
			return part.StartsWith("[") && part.EndsWith("]");
		}
	}
}
