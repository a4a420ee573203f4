using System;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Types of message entries to log
    /// </summary>
    [Flags]
    public enum NetworkLogEntryTypes
    {
        None = 0,

        Verbose = 1,	// Most detailed
        Debug = 2,		// Debug output

        Info = 4,		// Informational messages
        Warning = 8,	// Warning messages
        Error = 16,		// Serious error messages

        Break = 32,		// Most serious errors

        /// <summary>
        /// Each value is a separate bit so levels combine; Html is a format bit, not a severity.
        /// </summary>
        Html = 64		// Write logs in HTML
    }
}
