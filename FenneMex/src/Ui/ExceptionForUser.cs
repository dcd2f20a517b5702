/*
 * An Exception subclass that adds no members of its own; its four constructors each hand their
 * arguments directly to the matching Exception base constructor, including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace FenneMex.Ui
{
    /// <summary>
    /// Exception messages for user.
    /// </summary>
    public class ExceptionForUser : Exception
    {
        public ExceptionForUser() : base() { }

        public ExceptionForUser(string message) : base(message) { }

        public ExceptionForUser(
            string message,
            Exception innerException) : base(message, innerException) { }

        public ExceptionForUser(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
