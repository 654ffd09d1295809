/*
 * Exception thrown when a device cannot be obtained, carrying a ReasonEnum. ConnectionInfo raises
 * it with Blacklisted and with ConnectionFailed, the latter wrapping the connect error.
 */
using System;

namespace ObvaRo.BrimeFen
{
    public class GetRedRatFailedException : Exception
    {
        public enum ReasonEnum
        {
            NoSuchDevice,
            ConnectionFailed,
            Blacklisted
        }

        public GetRedRatFailedException(ReasonEnum reason)
        {
            Reason = reason;
        }

        /// <summary>
        /// Takes its message from the inner exception, so a null exception fails with
        /// NullReferenceException before Reason is set.
        /// </summary>
        public GetRedRatFailedException(Exception exception, ReasonEnum reason)
            : base(exception.Message, exception)
        {
            Reason = reason;
        }

        public GetRedRatFailedException(string message, ReasonEnum reason)
            : base(message)
        {
            Reason = reason;
        }

        public GetRedRatFailedException(string message, Exception exception, ReasonEnum reason)
            : base(message, exception)
        {
            Reason = reason;
        }

        public ReasonEnum Reason { get; private set; }
    }
}
