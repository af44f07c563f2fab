/*
 * Exception type that the synchronizer throws for its own setup errors, such as a missing upload
 * or download folder.
 */
using System;

namespace Alnotor.MobileSMARTS
{
	/// <summary>
	///  Исключение для синхронизации.
	/// </summary>
    public class SyncException : Exception
    {
        public SyncException(string message)
            : base(message)
        {
        }

        public SyncException(string message, Exception exc)
            : base(message, exc)
        {
        }
    }
}
