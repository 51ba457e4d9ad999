namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// Describes the types of directories that this module supports.
	/// </summary>
	public enum DirectoryType
	{
		/// <summary>
		/// Directory type supporting most LDAP-based directories.
		/// </summary>
		LDAP,
		/// <summary>
		/// Directory type supporting Microsoft Active Directory directories.
		/// </summary>
		ActiveDirectory,
		/// <summary>
		/// Directory type supporting directories in the Microsoft Windows NT domain model.
		/// </summary>
		WinNT,
		/// <summary>
		/// Directory type supporting Novell eDirectory.
		/// </summary>
		Novell
	}
}
