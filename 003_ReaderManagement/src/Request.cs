/*
 * Bundles one reader request: the payload, its RequestType, optional parameters, an identifier and
 * event arguments. Every constructor chains into the five-argument one, and the properties are
 * only set there, so a Request never changes after creation.
 */
using System;

namespace ReaderManagement
{
    public class RequestEventArgs : EventArgs
    {
        public Object Identifier
        {
            get;
            set;
        }
    }

    /// <summary>
    ///   The request class, which holds all information about the latest request, which has been sent to the reader.
    /// </summary>
    public class Request
    {
        /// <summary>
        /// Parameters, Identifier and Arguments all stay null here.
        /// </summary>
        public Request(object toSend, RequestType type)
            : this(toSend, type, null, null, null)
        {

        }

        public Request(object toSend, RequestType type, object[] parameters)
            : this(toSend, type, parameters, null, null)
        {

        }

        /// <summary>
        /// The arguments go to Parameters[0], where the parsers read them, and to Arguments.
        /// </summary>
        public Request(object toSend, RequestType type, EventArgs arguments)
            : this(toSend, type, new object[] { arguments }, null, arguments as RequestEventArgs)
        {

        }

        public Request(object toSend, RequestType type, object[] parameters, Object identifier)
            : this(toSend, type, parameters, identifier, null)
        {

        }

        /// <summary>
        /// No argument is checked; nulls are stored as given.
        /// </summary>
        public Request(object toSend, RequestType type, object[] parameters, Object identifier, RequestEventArgs arguments)
        {
            ToSend = toSend;
            Type = type;
            Parameters = parameters;
            Identifier = identifier;
            Arguments = arguments;
        }

        /// <summary>
        /// SendRequestToReader casts this to byte[] and writes all of it; any other type throws
        /// there and resets the pending confirmation.
        /// </summary>
        public object ToSend
        {
            get;
            private set;
        }

        /// <summary>
        /// SendRequestToReader waits on this as the expected confirmation until DataReceivedHandler
        /// clears it.
        /// </summary>
        public RequestType Type
        {
            get;
            private set;
        }

        public object[] Parameters
        {
            get;
            private set;
        }

        public Object Identifier
        {
            get;
            private set;
        }

        /// <summary>
        /// Null when the EventArgs given is not a RequestEventArgs.
        /// </summary>
        public RequestEventArgs Arguments
        {
            get;
            private set;
        }
    }
}
