/*
 * Serializable exception whose inner-exception constructor sets a fixed message saying another
 * application instance is running.
 */
using System;
using System.Runtime.Serialization;

namespace PercoIntegration
{
    [Serializable]
    public class MutexIsOwnedException: Exception
    {
        /// <summary>
        /// Leaves the base default message rather than the fixed text.
        /// </summary>
        public MutexIsOwnedException()
        {
        }

        public MutexIsOwnedException(Exception innerException) : base("Another instance of application is running!", innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data.
        /// </summary>
        protected MutexIsOwnedException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {}
    }
}
