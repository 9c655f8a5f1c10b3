/*
 * Holds the process-wide reference clock, creating the system clock on first use and after a test
 * clock has been disposed; Source wraps the current clock in a new TimeSource on each call.
 */
using System;

namespace Utilities.Time
{
    public static class Time
    {
        private static readonly object SyncLock = new object();
        private static ReferenceTime _referenceTime;

        public static ReferenceTime ReferenceTime
        {
            get
            {
                lock (SyncLock)
                {
                    var tr = _referenceTime as TestReferenceTime;
                    if (tr != null && tr.Disposed)
                    {
                        _referenceTime = new SystemReferenceTime();
                    }
                    return _referenceTime ??
                           (_referenceTime = new SystemReferenceTime());
                }
            }
            set
            {
                lock (SyncLock)
                {
                    // Outside NUnit, setting works only while no clock exists, which means before
                    // the first read, since the getter creates one.
                    if (_referenceTime != null &&
                        !Methods.IsRunningFromNUnit) throw new InvalidOperationException();
                    _referenceTime = value;
                }
            }
        }

        public static TimeSource Source
        {
            // Each call returns a new TimeSource with its own wait handle, and the caller owns and
            // disposes it.
            get { return new TimeSource(ReferenceTime); }
        }
    }
}
