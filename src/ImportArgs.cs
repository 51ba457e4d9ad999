namespace TrackIt.Core.DirectoryImporter
{
	/// <summary>
	/// Event arguments for import events inluding begin, processed item, and end.
	/// </summary>
	public class ImportArgs
	{
		/// <summary>
		/// Gets or sets a value indicating whether the reading should be terminated.
		/// </summary>
		/// <value>
		///   <c>true</c> if the reading should be terminated; otherwise, <c>false</c>.
		/// </value>
		public bool Cancel { get; set; }

		/// <summary>
		/// Gets the directory object.
		/// </summary>
		/// <value>The directory object.</value>
		public DirectoryObject DirectoryObject { get; set; }

		/// <summary>
		/// Gets or sets the directory reader instance to report the activity regarding this event.
		/// </summary>
		/// <value>The directory reader.</value>
		public DirectoryReaderBase Reader { get; set; }

		/// <summary>
		/// When the user cancels, this is flag is used to force leftover requests to be cancelled.
		/// </summary>
		public object State { get; set; }

		/// <summary>
		/// Cancel defaults to false, and State stays null unless the three-argument overload is
		/// used.
		/// </summary>
		public ImportArgs( DirectoryReaderBase reader, DirectoryObject directoryObject )
		{
			this.DirectoryObject = directoryObject;
			this.Reader = reader;
		}

		/// <summary>
		/// State carries the object that lets leftover requests be cancelled after the user stops
		/// the import.
		/// </summary>
		public ImportArgs( DirectoryReaderBase reader, DirectoryObject directoryObject, object state )
		{
			this.DirectoryObject = directoryObject;
			this.Reader = reader;
			this.State = state;
		}
	}
}
