using System;

namespace SBRLibrary
{
    /// <summary>
    /// The ABN of a request is not the one the AUSkey belongs to.
    /// </summary>
    public class ABNMismatchException : Exception
    {
        public ABNMismatchException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The gateway could not be reached.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// No service action matches the form and request type.
    /// </summary>
    public class ActionMismatchException : Exception
    {
        public ActionMismatchException(string message)
            : base(message)
        {
        }
    }
}
