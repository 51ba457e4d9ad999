namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// Describes the type of importable item.
	/// </summary>
	public enum ItemType
	{
		/// <summary>
		/// Represents a user importable item.
		/// </summary>
		User,
		/// <summary>
		/// Represents a technician importable item.
		/// </summary>
		Technician
	}
}
