namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// Queried object types.
	/// </summary>
	public enum DirectoryObjectClass
	{
		/// <summary>
		/// Represents a user object.
		/// </summary>
		User,
		
		/// <summary>
		/// Represents a group object.
		/// </summary>
		Group
	}
}
