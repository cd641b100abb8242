/*
 * Gives derived services an in-memory debug log keyed by UTC time. Each entry is prefixed with the
 * calling member's name, which the compiler supplies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CydaNex.Services
{
    public abstract class DebugLogComponentBase : IDebugLog
    {
        private const int DEFAULT_START_CAPACITY = 100;
        private const string DEFAULT_CALLER = "UnknownMethod";

        private readonly Dictionary<DateTime, string> _log;

        protected DebugLogComponentBase(int? initialSize = null)
        {
            _log = new Dictionary<DateTime, string>(initialSize ?? DEFAULT_START_CAPACITY);
        }

        protected void AddDebugEntry(string entry, [CallerMemberName]string callingMethod = null)
        {
            // An entry made within the same clock tick as the last one takes the next free tick.
            DateTime time = DateTime.UtcNow;
            while (_log.ContainsKey(time)) { time = time.AddTicks(1); }
            _log.Add(time, $"[{callingMethod ?? DEFAULT_CALLER}] {entry}");
        }

        /// <summary>
        /// Exposes the live dictionary rather than a copy, so readers also see entries added later;
        /// a Dictionary's enumeration order is not guaranteed to follow the timestamps.
        /// </summary>
        public IReadOnlyDictionary<DateTime, string> DebugLog => _log;
    }
}
