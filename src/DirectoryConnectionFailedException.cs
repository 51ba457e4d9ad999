/*
 * Signals a failed directory connection as a serializable BaseException. Each constructor passes
 * its error code, format parameters and any wrapped exception straight to the base class and adds
 * no state of its own.
 */
using System;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.DirectoryImporter
{
    [Serializable]
    public class DirectoryConnectionFailedException : BaseException
    {
        public DirectoryConnectionFailedException()
        {
        }

        public DirectoryConnectionFailedException(ErrorCode code, params object[] parameters)
            : base(code, parameters)
        {
        }

        public DirectoryConnectionFailedException(Exception wrappedException, ErrorCode code, params object[] parameters)
            : base(wrappedException, code, parameters)
        {
        }

        public DirectoryConnectionFailedException(Exception wrappedException)
            : base(wrappedException)
        {
        }
    }
}
