/*
 * Delivers batches of NotifyData to the WinFsp FileSystemHost as change notifications, translating
 * each entry into a NotifyInfo with an action and filter. Notify brackets the host call between
 * NotifyBegin and NotifyEnd. Each non-success status is logged as a warning, and exceptions are
 * caught and logged instead of reaching the caller. With a null host every call does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Fsp.Interop;
using Fsp;

using Codice.LogWrapper;

namespace PlasticFs.Writable.WinFsp
{
    internal class NotifyEventsWinFsp
    {
        public NotifyEventsWinFsp(FileSystemHost host)
        {
            mHost = host;
        }

        public void Notify(IEnumerable<NotifyData> data)
        {
            try
            {
                // A null host makes notification a no-op.
                if (mHost == null)
                    return;

                // A failed begin skips the steps that follow; once it succeeded, NotifyEnd runs
                // even when the notify step fails or throws.
                int result = mHost.NotifyBegin(uint.MaxValue);

                if (result != NtStatus.STATUS_SUCCESS)
                {
                    mLog.WarnFormat(
                        "FileSystemHost.NotifyBegin() returned {0}", result);

                    return;
                }

                try
                {
                    // The input is converted only after NotifyBegin succeeded, and ToArray
                    // enumerates it once. An unknown type throws from TransformNotifyData, which
                    // skips mHost.Notify; the finally still calls NotifyEnd, and the outer catch
                    // logs the exception.
                    NotifyInfo[] notifyEntries = data
                        .Select(entry => TransformNotifyData(entry))
                        .ToArray();

                    result = mHost.Notify(notifyEntries);

                    if (result != NtStatus.STATUS_SUCCESS)
                    {
                        mLog.WarnFormat(
                            "FileSystemHost.Notify() returned {0}", result);
                    }
                }
                finally
                {
                    // This overwrites result, so the check after the block looks only at
                    // NotifyEnd's status; a failing Notify status was already logged above.
                    result = mHost.NotifyEnd();
                }

                if (result == NtStatus.STATUS_SUCCESS)
                    return;

                mLog.WarnFormat(
                    "FileSystemHost.NotifyEnd() returned {0}", result);
            }
            catch (System.Exception ex)
            {
                // Only the message is logged, and the exception is not rethrown.
                mLog.Warn("Error triggering the change events. " +
                    "Error: " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Prefixes a separator so the path is rooted at the drive; for example "a\b.txt" becomes
        /// "\a\b.txt".
        /// </summary>
        static NotifyInfo TransformNotifyData(NotifyData data)
        {
            string path = System.IO.Path.DirectorySeparatorChar + data.RelativePath;

            // Created, Deleted and both rename halves use the FileName and DirName filters,
            // because the entry can be either a file or a directory. Changed is reported as
            // Modified with the LastWrite filter.
            switch (data.Type)
            {
                case NotifyType.Created:

                    return new NotifyInfo
                    {
                        FileName = path,
                        Action = NotifyAction.Added,
                        Filter = NotifyFilter.FileName |
                        NotifyFilter.DirName
                    };

                case NotifyType.Changed:

                    return new NotifyInfo
                    {
                        FileName = path,
                        Action = NotifyAction.Modified,
                        Filter = NotifyFilter.LastWrite
                    };

                case NotifyType.Deleted:

                    return new NotifyInfo
                    {
                        FileName = path,
                        Action = NotifyAction.Removed,
                        Filter = NotifyFilter.FileName |
                        NotifyFilter.DirName
                    };

                case NotifyType.RenamedOldPath:

                    return new NotifyInfo
                    {
                        FileName = path,
                        Action = NotifyAction.RenamedOldName,
                        Filter = NotifyFilter.FileName |
                        NotifyFilter.DirName
                    };

                case NotifyType.RenamedNewPath:

                    return new NotifyInfo
                    {
                        FileName = path,
                        Action = NotifyAction.RenamedNewName,
                        Filter = NotifyFilter.FileName |
                        NotifyFilter.DirName
                    };

                // A NotifyType with no case here logs an error and throws, which the catch in
                // Notify turns into a warning.
                default:
                    mLog.ErrorFormat("Cannot transform filesystem notification " +
                        "of type {0} because it has not been handled in the " +
                        "switch-case clause", data.Type.ToString());
                    throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// May be null; Notify checks it before every use.
        /// </summary>
        readonly FileSystemHost mHost;

        static readonly ILog mLog = LogManager.GetLogger("HistoryDirectory");
    }
}
