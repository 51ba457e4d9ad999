/*
 * Names three search modes: asynchronous paged, asynchronous unpaged, and search error.
 */
namespace TrackIt.Core.DirectoryImporter
{
	internal enum SearcherLevel
	{
		AsyncPagedSearch,
		AsyncSearch,
		AsyncSearchError
	}
}
