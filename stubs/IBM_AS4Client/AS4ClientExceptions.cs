// Stand-in for the AS4 client library (IBM_AS4Client): only its exception types this project catches.
// AS4ClientTooBigDataException, AS4ClientExistsException, AS4ClientEbMSException and
// AS4ClientClosedException derive from AS4ClientException; AS4ClientTooManyProfilesException,
// AS4ClientIllegalRequestException and AS4ClientRuntimeException do not, because the callers
// catch them after AS4ClientException.
using System;

namespace IBM_AS4Client
{
    public class AS4ClientException : Exception
    {
        public AS4ClientException()
        {
        }

        public AS4ClientException(string message)
            : base(message)
        {
        }

        public AS4ClientException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // the message is larger than the gateway accepts
    public class AS4ClientTooBigDataException : AS4ClientException
    {
        public AS4ClientTooBigDataException()
        {
        }

        public AS4ClientTooBigDataException(string message)
            : base(message)
        {
        }

        public AS4ClientTooBigDataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // a message with the same id was already sent
    public class AS4ClientExistsException : AS4ClientException
    {
        public AS4ClientExistsException()
        {
        }

        public AS4ClientExistsException(string message)
            : base(message)
        {
        }

        public AS4ClientExistsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // the gateway answered with an ebMS error
    public class AS4ClientEbMSException : AS4ClientException
    {
        public AS4ClientEbMSException()
        {
        }

        public AS4ClientEbMSException(string message)
            : base(message)
        {
        }

        public AS4ClientEbMSException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // the client was used after it was closed
    public class AS4ClientClosedException : AS4ClientException
    {
        public AS4ClientClosedException()
        {
        }

        public AS4ClientClosedException(string message)
            : base(message)
        {
        }

        public AS4ClientClosedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // more than one lodgement profile matched the request
    public class AS4ClientTooManyProfilesException : Exception
    {
        public AS4ClientTooManyProfilesException()
        {
        }

        public AS4ClientTooManyProfilesException(string message)
            : base(message)
        {
        }

        public AS4ClientTooManyProfilesException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // the request is not one the client can send
    public class AS4ClientIllegalRequestException : Exception
    {
        public AS4ClientIllegalRequestException()
        {
        }

        public AS4ClientIllegalRequestException(string message)
            : base(message)
        {
        }

        public AS4ClientIllegalRequestException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // an unexpected failure inside the client
    public class AS4ClientRuntimeException : Exception
    {
        public AS4ClientRuntimeException()
        {
        }

        public AS4ClientRuntimeException(string message)
            : base(message)
        {
        }

        public AS4ClientRuntimeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
