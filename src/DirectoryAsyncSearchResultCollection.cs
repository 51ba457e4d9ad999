/*
 * A list of results delivered as one page to PageCompleted handlers.
 */
using System.Collections.Generic;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryAsyncSearchResultCollection : List<DirectoryAsyncSearchResult>
    {
    }
}
