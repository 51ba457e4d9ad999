namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// Defines various permissions that administrator can specify when allocating licenses to a user.
	/// </summary>
	public enum LicenseAllocationType
	{
		/// <summary>
		/// This option is the default selection, indicating that the user will not have any special permissions.
		/// </summary>
		None = 0,

		/// <summary>
		/// This option indicates that the user will only have permission to access and manage their own account and will be unable to view, modify, or manage accounts belonging to other users or contacts.
		/// </summary>
		SelfService = 1,

		/// <summary>
		/// This option indicates that the user will be able to access the full version of TrackIt, but all users within the system will share a limited number of TrackIt licenses at any given time.
		/// </summary>
		Concurrent = 2,

		/// <summary>
		/// This option indicates that  the user will be able to access the full version of TrackIt, and that each such user will consume one license at all times.
		/// </summary>
		Named = 3
	}
}
