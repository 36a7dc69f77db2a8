/*
 * Serializable exception for connection failures; the three public constructors mirror
 * ApplicationException's, and the protected one rebuilds an instance during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace SimTargetManagement.Core
{
    [Serializable]
    public class ConnectionException : ApplicationException
    {
        public ConnectionException()
        { }

        public ConnectionException(string message) : base(message)
        { }

        public ConnectionException(string message, Exception inner) : base (message, inner)
        { }
        
        protected ConnectionException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }
    }

}
