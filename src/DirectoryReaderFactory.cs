namespace TrackIt.Core.DirectoryImporter
{
	using System;
	
	using TrackIt.Core.Configuration;
	using TrackIt.Utility.Common.Logging;

	/// <summary>
	/// Contains logic to retrieve directory reader by a given directory location.
	/// </summary>
	internal class DirectoryReaderFactory
	{
		/// <summary>
		/// Performs creation of directory objects reader by a given directory location.
		/// </summary>
		/// <param name="directoryLocation">The directory location by which the reader will be retrieved.</param>
		/// <returns>The reader created by a given directory location.</returns>
		internal static DirectoryReaderBase GetInstance(DirectoryLocation directoryLocation)
		{
			// The argument array must match a constructor of the configured reader class: location
			// alone, or location and filter.
			return GetInstance(directoryLocation.DirectoryType, new object[] { directoryLocation });
		}


		/// <summary>
		/// Performs creation of directory objects reader by a given directory location and override filter.
		/// </summary>
		/// <param name="directoryLocation">The directory location by which the reader will be retrieved.</param>
		/// <param name="filter">The filter which will override the filter configured in a given directory location.</param>
		/// <returns>The reader created by a given directory location whose filter is overriden.</returns>
		internal static DirectoryReaderBase GetInstance(DirectoryLocation directoryLocation, string filter)
		{
			return GetInstance(directoryLocation.DirectoryType, new object[] { directoryLocation, filter});
		}

		internal static DirectoryReaderBase GetInstance(DirectoryType directoryType, object[] args)
		{
			var configurationMgr = new DirectoryImporterConfigurationManager();
			Type importerClassType;

			// Returns null rather than throwing when the type has no mapping or the class cannot
			// be loaded; callers must check for null.
			if (!configurationMgr.DefaultMappingConfiguration.DirectoryMappings.ContainsKey(directoryType))
			{
				Log.Error("Importer class mapping does not exist for directory type '{0}': ", directoryType);
				return null;
			}

			string className = configurationMgr.DefaultMappingConfiguration.DirectoryMappings[directoryType].ImporterClassName;
			// Type.GetType resolves names without an assembly only in the calling assembly or
			// mscorlib, so configured names need to be assembly-qualified otherwise.
			importerClassType = Type.GetType(className);

			if (importerClassType == null)
			{
				Log.Error("Importer class not found '{0}' ", className);
				return null;
			}

			// The as cast gives null if the configured class is not a DirectoryReaderBase. A
			// missing matching constructor throws instead.
			return Activator.CreateInstance(importerClassType, args) as DirectoryReaderBase;
		}
	}
}
