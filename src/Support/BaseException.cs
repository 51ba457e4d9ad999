using System;

namespace TrackIt.Framework.ErrorHandling
{
    /// <summary>
    /// Base of the product's exceptions: an error code whose message is formatted with the given
    /// parameters, optionally wrapping the exception that caused it.
    /// </summary>
    [Serializable]
    public class BaseException : Exception
    {
        public BaseException()
        {
        }

        public BaseException(ErrorCode code, params object[] parameters)
            : base(FormatMessage(code, parameters))
        {
        }

        public BaseException(Exception wrappedException, ErrorCode code, params object[] parameters)
            : base(FormatMessage(code, parameters), wrappedException)
        {
        }

        public BaseException(Exception wrappedException)
            : base(wrappedException == null ? null : wrappedException.Message, wrappedException)
        {
        }

        private static string FormatMessage(ErrorCode code, object[] parameters)
        {
            return parameters == null || parameters.Length == 0
                ? code.ToString()
                : code + ": " + string.Join(", ", parameters);
        }
    }
}
