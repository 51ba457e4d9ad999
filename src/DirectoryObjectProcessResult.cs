namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// Describes the result of processing a directory object.
	/// This is used to reflect the actions that the import process took based 
	/// on matching criteria. For example, an existing user would be updated 
	/// while a new user would be created.
	/// </summary>
	public enum DirectoryObjectProcessResult
	{
		/// <summary>
		/// The directory object could not be processed due to an error.
		/// </summary>
		Failed,
		/// <summary>
		/// The directory object was created new in TrackIt.
		/// </summary>
		Created,
		/// <summary>
		/// The directory object was updated in TrackIt.
		/// </summary>
		Updated,
		/// <summary>
		/// The directory object was not imported because it was either
		/// disabled in the directory or has been deleted or terminated within TrackIt.
		/// </summary>
		SkippedDisabled,
		/// <summary>
		/// The directory object was not imported because of the 
		/// result of the import script.
		/// </summary>
		SkippedVBScript,
		/// <summary>
		/// The directory object was not imported because it is marked as do not import.
		/// </summary>
		SkippedUnchanged,
		/// <summary>
		/// The import of the directory object was skipped because it is a duplicate of another import.
		/// </summary>
		Duplicate
	}
}
