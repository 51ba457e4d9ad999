/*
 * Reads the default mapping for each directory type into a dictionary keyed by DirectoryType when
 * constructed: its importer class name, its object classes and its default user and technician
 * field mappings. Each entry in the mapping list names a type and carries its class and object
 * class list as attributes. A sibling subsection named after the type holds the field sections,
 * which DirectoryLocationConfiguration.BuildImportFields parses. The DirectoryMappings setter only
 * marks the update flag under its own key.
 */
using System;
using TrackIt.Core.Configuration;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DirectoryImporter
{
	public class DirectoryMappingConfiguration : ConfigurationDataHandler
	{
		#region Contants

		/// <summary>
		/// Separates the entries of the objectClasses attribute.
		/// </summary>
		private const char ObjectClassSeparator = ',';
		private const string _importerClassName = "class";
		private const string _objectClasses = "objectClasses";
		private const string _mappingList = "mappingList";
		private const string _sectionName = "Mapping";
		private const string MappingConfigurationKey = "MappingConfigurationKey";
		/// <summary>
		/// Appended to the namespace, so this handler reads a component distinct from the one
		/// DirectoryLocationConfiguration uses.
		/// </summary>
		private const string DefaultSuffix = ".DEFAULT";

		#endregion

		#region Member variables

		private DirectoryMappingCollection _directoryMappings;

		#endregion

		#region Properties

		public DirectoryMappingCollection DirectoryMappings
		{
			set
			{
				_directoryMappings = value;
				ConfigurationUpdateFlags[MappingConfigurationKey] = true;
			}
			get
			{
				// Created on first use, so readers get an empty dictionary rather than null.
				return _directoryMappings ?? (_directoryMappings = new DirectoryMappingCollection());
			}
		}

		#endregion

		#region Construction and Finalization

		public DirectoryMappingConfiguration()
			: base(typeof(DirectoryMappingConfiguration).Namespace + DefaultSuffix)
		{
			LoadFieldMappingConfiguration();
		}

		#endregion

		#region Additional Functions

		/// <summary>
		/// Each mapping list key must parse as a DirectoryType, and a subsection with that name is
		/// required. There is no catch here, so a bad entry throws out of the constructor. A later
		/// entry for the same type replaces an earlier one through the dictionary indexer.
		/// </summary>
		private void LoadFieldMappingConfiguration()
		{
			var section = ComponentRootSection.GetSubsection(_sectionName);
			if (section != null)
			{
				var mappingList = section.GetSubsection(_mappingList);
				if (mappingList != null)
				{
					//Iterate over all of the directory types in the mapping list
					foreach (var directoryMappingParameter in mappingList.GetParameters())
					{
						var directoryMapping = new DirectoryMapping();

						var directoryParameter = directoryMappingParameter.Value;
						directoryMapping.DirectoryType = (DirectoryType)Enum.Parse(typeof(DirectoryType), directoryMappingParameter.Key);

						var sectionDetails = section.GetSubsection(directoryMappingParameter.Key);
						directoryMapping.ImporterClassName = directoryParameter.GetAttributeValue(_importerClassName);
						directoryMapping.UserFields = DirectoryLocationConfiguration.BuildImportFields(sectionDetails.GetSubsection(DirectoryLocationConfiguration.UserFieldsSectionName));
						directoryMapping.TechnicianFields = DirectoryLocationConfiguration.BuildImportFields(sectionDetails.GetSubsection(DirectoryLocationConfiguration.TechnicianFieldsSectionName));
						directoryMapping.ObjectClasses = BuildObjectClasses(directoryParameter.GetAttributeValue(_objectClasses));

						DirectoryMappings[directoryMapping.DirectoryType] = directoryMapping;
					}
				}
			}
		}

		/// <summary>
		/// Splits on commas, trims each entry and drops the empty ones: "user, person,,top " gives
		/// user, person, top. A null or empty string gives an empty list.
		/// </summary>
		private StringList BuildObjectClasses(string objectClasses)
		{
			var stringList = new StringList();
			if (string.IsNullOrEmpty(objectClasses))
			{
				return stringList;
			}

			foreach (var item in objectClasses.Split(ObjectClassSeparator))
			{
				var value = item.Trim();
				if (!string.IsNullOrEmpty(value))
				{
					stringList.Add(value);
				}
			}

			return stringList;
		}

		#endregion
	}
}
