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
    }

    // the message is larger than the gateway accepts
    public class AS4ClientTooBigDataException : AS4ClientException
    {
    }

    // a message with the same id was already sent
    public class AS4ClientExistsException : AS4ClientException
    {
    }

    // the gateway answered with an ebMS error
    public class AS4ClientEbMSException : AS4ClientException
    {
    }

    // the client was used after it was closed
    public class AS4ClientClosedException : AS4ClientException
    {
    }

    // more than one lodgement profile matched the request
    public class AS4ClientTooManyProfilesException : Exception
    {
    }

    // the request is not one the client can send
    public class AS4ClientIllegalRequestException : Exception
    {
    }

    // an unexpected failure inside the client
    public class AS4ClientRuntimeException : Exception
    {
    }
}
