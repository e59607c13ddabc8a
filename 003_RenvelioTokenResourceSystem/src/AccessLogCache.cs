/*
 * Keeps a single shared in-memory list of credentials, one entry per TokenCode, and refreshes an
 * entry's LastAccessTime each time that token is pushed. Pop returns everything collected so far
 * and empties the list. Both Push overloads and Pop run under one static lock and work on the same
 * static list. Each of them also stores that list's reference in a named data slot of the calling
 * thread, which is where AccessLogs reads it from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvelio.Token.ResourceSystem
{
    /// <summary>
    /// Dữ liệu lưu vào bộ nhớ Tạm, chờ định kỳ lưu vào db
    /// </summary>
    internal class AccessLogCache
    {
        /// <summary>
        /// This one lock is shared by both Push overloads and Pop, so adding to the list and
        /// draining it never interleave.
        /// </summary>
        private static object LOCK = new object();
        /// <summary>
        /// The named slots are allocated once, when the class is first used. The access-log slot
        /// holds a reference to the same list as AccessLogDatas, not a copy.
        /// </summary>
        internal static System.LocalDataStoreSlot SlotTime = System.Threading.Thread.AllocateNamedDataSlot("ResourceSystem.ScanAccessLogJob.Time");
        internal static System.LocalDataStoreSlot SlotAccessLog = System.Threading.Thread.AllocateNamedDataSlot("ResourceSystem.ScanAccessLogJob.AccessLog");

        private static int time = -1;
        /// <summary>
        /// This is a plain static value with no locking around it. It starts at -1.
        /// </summary>
        internal static int Time
        {
            get { return AccessLogCache.time; }
            set { AccessLogCache.time = value; }
        }

        private static List<Credential> accessLogDatas;
        /// <summary>
        /// This is the shared list that Push fills and Pop drains. It stays null until the first
        /// successful Push. Pop keeps the same list object and only clears it.
        /// </summary>
        internal static List<Credential> AccessLogDatas { get { return accessLogDatas; } set { accessLogDatas = value; } }

        /// <summary>
        /// Reads the calling thread's slot, so it returns null on a thread that has never run Push
        /// or Pop. When the slot is set, it holds the same list object as AccessLogDatas, so its
        /// contents reflect later pushes from any thread.
        /// </summary>
        internal static List<Credential> AccessLogs
        {
            get
            {
                return System.Threading.Thread.GetData(AccessLogCache.SlotAccessLog) as System.Collections.Generic.List<Credential>;
            }
        }

        /// <summary>
        /// Adds the credential, or takes the entry already held for that TokenCode, so each token
        /// appears at most once, and sets its LastAccessTime to now. Returns false if anything
        /// throws, and the error is logged rather than passed on.
        /// </summary>
        internal static bool Push(Credential accessLog)
        {
            bool result = false;
            try
            {
                lock (AccessLogCache.LOCK)
                {
                    Renvelio.Common.Logging.LogSystem.Debug("AccessLogCache.Push.1");
                    List<Credential> accessLogs = AccessLogCache.AccessLogDatas;

                    // The first push creates the list. The new list becomes shared only when it is
                    // assigned back below.
                    if (accessLogs == null)
                    {
                        accessLogs = new List<Credential>();
                    }

                    // Matching uses TokenCode only. An existing entry keeps its original object
                    // and only its timestamp changes. For example, pushing token "A" twice leaves
                    // one entry, stamped with the time of the second push.
                    var query = accessLogs != null && accessLogs.Count > 0 ? accessLogs.Where(o => o.Token.TokenCode == accessLog.Token.TokenCode).FirstOrDefault() : null;

                    if (query != null)
                    {
                        query.Token.LastAccessTime = DateTime.Now;
                    }
                    else
                    {
                        accessLog.Token.LastAccessTime = DateTime.Now;
                        accessLogs.Add(accessLog);
                    }

                    System.Threading.Thread.SetData(AccessLogCache.SlotAccessLog, accessLogs);

                    // Writing back is what publishes a newly created list. For an existing list it
                    // reassigns the same reference.
                    AccessLogCache.AccessLogDatas = accessLogs;

                    result = true;

                    Renvelio.Common.Logging.LogSystem.Debug("AccessLogCache.Push.2. Du lieu token dong bo thoi gian tac dong cuoi cung: " + (AccessLogCache.AccessLogDatas != null ? AccessLogCache.AccessLogDatas.Count : 0));
                }
            }
            catch (Exception ex)
            {
                Renvelio.Common.Logging.LogSystem.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Merges a batch. When the cache already has entries, each incoming credential either
        /// refreshes the timestamp of the entry with the same TokenCode or is appended as it is,
        /// without its own LastAccessTime being changed. Like the single-item overload, it returns
        /// false if anything throws.
        /// </summary>
        internal static bool Push(List<Credential> accessLogList)
        {
            bool result = false;
            // A null batch throws inside the try in either branch, so the call logs the error and
            // returns false.
            try
            {
                lock (AccessLogCache.LOCK)
                {
                    Renvelio.Common.Logging.LogSystem.Debug("AccessLogCache.Push.1");
                    List<Credential> accessLogs = AccessLogCache.AccessLogDatas;

                    if (accessLogs == null)
                    {
                        accessLogs = new List<Credential>();
                    }

                    // On an empty cache the whole batch is appended in one step. Duplicates inside
                    // the batch itself are kept as separate entries, and none of them is stamped
                    // with the current time.
                    if (accessLogs != null && accessLogs.Count > 0)
                    {
                        foreach (var accessLog in accessLogList)
                        {
                            var query = accessLogs.Where(o => o.Token.TokenCode == accessLog.Token.TokenCode).FirstOrDefault();

                            if (query != null)
                            {
                                query.Token.LastAccessTime = DateTime.Now;
                            }
                            else
                                accessLogs.Add(accessLog);
                        }
                    }
                    else
                        accessLogs.AddRange(accessLogList);

                    System.Threading.Thread.SetData(AccessLogCache.SlotAccessLog, accessLogs);

                    AccessLogCache.AccessLogDatas = accessLogs;

                    Renvelio.Common.Logging.LogSystem.Debug("AccessLogCache.Push.2. Du lieu token dong bo thoi gian tac dong cuoi cung: " + (AccessLogCache.AccessLogDatas != null ? AccessLogCache.AccessLogDatas.Count : 0));

                    result = true;
                }
            }
            catch (Exception ex)
            {
                Renvelio.Common.Logging.LogSystem.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Drains the cache: it copies all entries into a new list, clears the shared list in place
        /// and returns the copy. The caller owns that snapshot while later pushes fill the emptied
        /// shared list. If nothing has ever been pushed, AddRange receives null, the error is
        /// logged and an empty list is returned.
        /// </summary>
        internal static List<Credential> Pop()
        {
            List<Credential> accessLogs = new List<Credential>();
            try
            {
                lock (AccessLogCache.LOCK)
                {
                    accessLogs.AddRange(AccessLogCache.AccessLogDatas);
                    AccessLogCache.AccessLogDatas.Clear();
                    // Stores the same, now empty, list reference in this thread's slot.
                    System.Threading.Thread.SetData(AccessLogCache.SlotAccessLog, AccessLogCache.AccessLogDatas);
                }
            }
            catch (Exception ex)
            {
                Renvelio.Common.Logging.LogSystem.Error(ex);
            }
            return accessLogs;
        }
    }
}
