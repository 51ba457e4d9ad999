namespace TrackIt.Core.DirectoryImporter
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;

	using TrackIt.Core.Configuration;
	using TrackIt.Core.Localization;
	using TrackIt.Utility.Common;
	
	/// <summary>
	/// Stores import state for a single run of the automation.
	/// </summary>
	public class DirectoryImportState : IDisposable
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public DirectoryImportState()
		{
			// All maps start empty and not null, so the formatting code can read Count without
			// null checks.
			IdMap = new StringDictionary();
			UpdatedObjectValuesMap = new Dictionary<DirectoryObject, StringDictionary>();
			PreviousObjectValuesMap = new Dictionary<DirectoryObject, StringDictionary>();
		}

		/// <summary>
		/// Gets or sets total number of objects processed.
		/// </summary>
		public int TotalProcessed { get; set; }

		/// <summary>
		/// Gets or sets total number of updated technician records.
		/// </summary>
		public int UpdatedTechnicians { get; set; }

		/// <summary>
		/// Gets or sets total number of updated user records.
		/// </summary>
		public int UpdatedUsers { get; set; }

		/// <summary>
		/// Gets or sets total number of created technician records.
		/// </summary>
		public int CreatedTechnicians { get; set; }

		/// <summary>
		/// Gets or sets total number of created user records.
		/// </summary>
		public int CreatedUsers {  get; set; }

		/// <summary>
		/// Gets or sets total number of failed record imports.
		/// </summary>
		public int FailedImports {  get; set; }

		/// <summary>
		/// Gets or sets total number of directory objects with same identity found in the system.
		/// </summary>
		public int DuplicateImports {  get; set; }

		/// <summary>
		/// Gets or sets total number of objects skipped by VBScript.
		/// </summary>
		public int SkippedVBScript { get; set; }

		/// <summary>
		/// Gets or sets total number of objects skipped because of no changes.
		/// </summary>
		public int UnchangedImports { get; set; }

		/// <summary>
		/// Gets or sets total number of objects skipped because directory object is disabled.
		/// </summary>
		public int DisabledImports {  get; set; }

		/// <summary>
		/// Gets a StringDictionary instance where values from a directory object would be stored.
		/// </summary>
		public StringDictionary IdMap { get; private set; }

		/// <summary>
		/// Gets or sets cahced objects.
		/// </summary>
		public object Cache { get; set; }

		/// <summary>
		/// A collection of maps for updated object values.
		/// </summary>
		public Dictionary<DirectoryObject, StringDictionary> UpdatedObjectValuesMap { get; set; }

		/// <summary>
		/// A collection of maps for previous object values.
		/// </summary>
		public Dictionary<DirectoryObject, StringDictionary> PreviousObjectValuesMap { get; set; }

		/// <summary>
		/// Gets or sets the flat domain name.
		/// </summary>
		public string FlatDomainName { get; set; }

		/// <summary>
		/// Gets or sets the script text for this import state.
		/// </summary>
		public string ScriptText { get; set; }

		///<summary>
		///Performs disposal of the <see cref ="DirectoryImportState">DirectoryImportState</see>.
		///</summary>
		public void Dispose()
		{
			// Disposing clears only IdMap and Cache; the counters and value maps stay readable
			// afterwards, but IdMap is null.
			if (IdMap != null)
			{
				IdMap.Clear();
				IdMap = null;
			}
			if (Cache != null)
			{
				Cache = null;
			}
		}
	}
}
