using System;
using System.Collections.Generic;

namespace CydaNex.Services
{
    /// <summary>
    /// Interface to access debug log of HTTP requests and responses.
    /// </summary>
    internal interface IDebugLog
    {
        /// <summary>
        /// Map of log entries, from the timestamp they were made to the entry's content.
        /// </summary>
        IReadOnlyDictionary<DateTime, string> DebugLog { get; }
    }
}
