/*
 * Exception for a property that is configured incorrectly. It offers the usual constructor set: no
 * arguments, a message, a message with an inner exception, and the protected serialization
 * constructor used for deserialization.
 */
namespace Pull.PodcastManagement.Core.Downloads.Managed {
    using System;
    using System.Runtime.Serialization;
    using System.Security.Permissions;

    [Serializable]
    public class PropertyIncorrectlyConfiguredException : Exception {
        public PropertyIncorrectlyConfiguredException() { }
        public PropertyIncorrectlyConfiguredException(string message) : base(message) { }
        public PropertyIncorrectlyConfiguredException(string message, Exception inner) : base(message, inner) { }
        protected PropertyIncorrectlyConfiguredException(
        SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
