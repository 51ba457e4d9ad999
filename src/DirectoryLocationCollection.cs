/*
 * Gives a list of directory locations its own collection type.
 */
using System.Collections.Generic;

namespace TrackIt.Core.DirectoryImporter
{
	public class DirectoryLocationCollection : List<DirectoryLocation>
	{
	}
}
