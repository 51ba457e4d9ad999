/*
 * Exception carrying no message or data; its type alone identifies it.
 */
using System;

namespace TrackIt.Core.DirectoryImporter
{
	internal class SynchronizationCancelledException : Exception
	{
		public SynchronizationCancelledException() : base() {}
	}
}
