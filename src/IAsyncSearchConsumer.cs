/*
 * Contract for an object that runs asynchronous LDAP searches: it supplies the location,
 * connection, per-item filter and search base, and receives page and completion callbacks.
 */
using System.DirectoryServices.Protocols;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Core.DirectoryImporter
{
	public interface IAsyncSearchConsumer
	{
		DirectoryLocation DirectoryLocation { get; }
		LdapConnection Connection { get; }
		void OnPageCompleted( object sender, DirectoryAsyncEventArgs e );
		void OnSearchCompleted( object sender, DirectoryAsyncEventArgs e );
		string CalculateItemFilter( ImportItem item );
		string GetSearchBase( ImportItem item );
		/// <summary>
		/// Decides whether a result is kept, and passes back any further items to search through
		/// recursiveItems.
		/// </summary>
		bool IncludeSearchResult( ImportItem currentImportItem, DirectoryAsyncSearchResult result, out ImportItemCollection recursiveItems );
	}
}
