using System.Collections.Generic;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// Encapsulates all the attributes relevant
	/// to a particular directory server type.
	/// </summary>
	public class DirectoryMapping
	{
		public DirectoryType DirectoryType { get; set; }
		public string ImporterClassName { get; set; }
		public ImportFieldCollection TechnicianFields { get; set; }
		public ImportFieldCollection UserFields { get; set; }
		public StringList ObjectClasses { get; set; }
	}

	/// <summary>
	/// A collection of DirectoryMappings
	/// </summary>
	public class DirectoryMappingCollection : Dictionary<DirectoryType, DirectoryMapping>
	{
	}
}
