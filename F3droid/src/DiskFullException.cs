using System;
using System.IO;
using Mechanical.Core;

namespace F3droid
{
    /// <summary>
    /// Specialized exception that is thrown when saving a file to the device failed because the disk was full.
    /// </summary>
    public class DiskFullException : Exception
    {
        private const string STR_DISKFULL = "Disk full.";

        /// <summary>
        /// Default exception constructor.
        /// </summary>
        /// <param name="message">The message to display.</param>
        public DiskFullException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Checks if the given exception represents the 'disk full' exception.
        /// </summary>
        /// <param name="ex">The exception to check.</param>
        public static bool IsDiskFullException(Exception ex, out string message)
        {
            // Only a match assigns it, so it stays null whenever false is returned.
            message = null;
            try
            {
                if (ex is null)
                    return false;
                if (ex is IOException)
                {
                    // Prefix match ignoring case; a null message counts as no match.
                    if (ex.Message?.StartsWith(STR_DISKFULL, StringComparison.OrdinalIgnoreCase) ?? false)
                    {
                        message = ex.Message;
                        return true;
                    }
                }
                if (ex is AggregateException agg)
                {
                    // An empty aggregate falls through to the InnerException check.
                    if (agg.InnerExceptions?.Count > 0)
                    {
                        foreach (var iex in agg.InnerExceptions)
                        {
                            if (IsDiskFullException(iex, out message))
                                return true;
                        }
                        // All nested exceptions were searched, and InnerException is the first of
                        // them, so it needs no separate check.
                        return false;
                    }
                }
                if (ex.InnerException is not null)
                    return IsDiskFullException(ex.InnerException, out message);
                return false;
            }
            catch (Exception ex2)
            {
                // Any failure while searching is logged and reported as not disk full.
                Log.Error("IsDiskFullException failed!", ex2);
                return false;
            }
        }
    }
}
