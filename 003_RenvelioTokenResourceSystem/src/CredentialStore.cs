/*
 * Keeps an in-process cache of authenticated credentials keyed by token code, plus free-form
 * key/value data for each token. GetAuthenticated returns a cached credential while it is
 * unexpired; otherwise it drops the stale entry and has AddCredential build a new one, first from
 * a JWT UserData claim and then from the ACS service using the token and the client address. Every
 * credential returned is pushed to AccessLogCache. AlterCredential is the only place that adds or
 * removes cache entries, and it does so under a shared lock. Two optional timers periodically send
 * access times to ACS and log process memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;

using Renvelio.Token.Core;
using Renvelio.Token.ResourceSystem.AcsApi;

using Renvelio.Common.Logging;
using Newtonsoft.Json;
using Renvelio.Core;
using System.Security.Claims;
using System.Net;
using Renvelio.Common.HashUtil;
using System.Net.Http.Headers;
using System.Web;
using System.Configuration;

namespace Renvelio.Token.ResourceSystem
{
    class CredentialStore
    {
        /// <summary>
        /// This lock makes AlterCredential's check, remove and add steps atomic and keeps each
        /// timer from being created twice; the concurrent dictionaries alone do not guarantee this.
        /// </summary>
        private static object LOCK = new object();

        /// <summary>
        /// Each inner dictionary is a plain Dictionary, so every read or write locks that instance.
        /// </summary>
        private static ConcurrentDictionary<string, Dictionary<string, object>> CREDENTIAL_DATA = new ConcurrentDictionary<string, Dictionary<string, object>>();
        private static ConcurrentDictionary<string, Credential> CREDENTIALS = new ConcurrentDictionary<string, Credential>();
        /// <summary>
        /// Kept in static fields so that each timer stays referenced and the null checks allow it
        /// to be created at most once.
        /// </summary>
        private static Timer timer = null;
        private static Timer timerWriteLogRam = null;
        /// <summary>
        /// Returns a copy of the cached credentials, so callers can iterate while the cache
        /// changes; on an error the partial list is cleared and an empty list is returned.
        /// </summary>
        internal static List<Credential> GetCredential()
        {
            List<Credential> result = new List<Credential>();
            try
            {
                result.AddRange(CREDENTIALS.Values);

            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
                result.Clear();
            }

            return result;
        }

        internal static int CredentialCount
        {
            get
            {
                return CREDENTIALS.Count;
            }
        }

        /// <summary>
        /// Stores value under key for tokenCode and creates the token's dictionary on first use; an
        /// existing key is overwritten. The method returns false only when an exception is thrown,
        /// for example when tokenCode or key is null.
        /// </summary>
        internal static bool SetCredentialData(string key, object value, string tokenCode)
        {
            bool result = false;
            try
            {
                Dictionary<string, object> dicData = CREDENTIAL_DATA.GetOrAdd(tokenCode, k => new Dictionary<string, object>());
                lock (dicData)
                {
                    dicData[key] = value;
                }
                result = true;
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }

            return result;
        }

        internal static object GetCredentialData(string key)
        {
            object result = null;
            try
            {
                // The current request's identity must be a Credential; any other identity type
                // makes the cast throw, which is logged and gives null.
                Credential credential = (Credential)HttpContext.Current.User.Identity;
                if (credential != null && credential.Token != null)
                {
                    // Null is also returned when the token has no stored data or the key is
                    // absent.
                    if (CREDENTIAL_DATA.ContainsKey(credential.Token.TokenCode))
                    {
                        Dictionary<string, object> cre = null;
                        CREDENTIAL_DATA.TryGetValue(credential.Token.TokenCode, out cre);

                        if (cre != null)
                        {
                            lock (cre)
                            {
                                cre.TryGetValue(key, out result);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }

            return result;
        }


        internal static void ScanTimeOutCredentials()
        {
            try
            {
                // Works on a copy of the keys, so entries can be removed during the loop; each
                // token has its own try, so one failure is logged and the scan goes on.
                List<string> tokenCodes = new List<string>(CREDENTIALS.Keys);
                foreach (var tokenCode in tokenCodes)
                {
                    try
                    {
                        if (IsTimeOut(tokenCode))
                        {
                            if (!AlterCredential(AlterCredentialMode.REMOVE, tokenCode, null))
                            {
                                // AlterCredential returns false only after catching an exception,
                                // so this turns that failure into a logged error for this token.
                                throw new Exception("Khong remove duoc token timeout.____" + LogUtil.TraceData("tokenCode", tokenCode));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogSystem.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }
        }
        #region Get authentication


        /// <summary>
        /// Resolves the credential for a Web API action, taking the client address from the
        /// action's request. A missing or expired entry is rebuilt through AddCredential. The
        /// result is null if nothing could be resolved or an error occurred.
        /// </summary>
        internal static Credential GetAuthenticated(string tokenCode, System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            Credential credential = null;
            try
            {
                string address = GetAddress(actionContext);
                // IsTimeOut returns false for an absent token, so its check here only matters for
                // entries that exist.
                if (!CREDENTIALS.ContainsKey(tokenCode) || IsTimeOut(tokenCode)) //Không tồn tại credential hoặc hết hạn
                {
                    LogSystem.Debug("Credential is not exists or timeout____" + LogUtil.TraceData("tokenCode", tokenCode) + "____" + LogUtil.TraceData("CredentialCount", CredentialCount) + "____" + LogUtil.TraceData("address", address) + "____" + LogUtil.TraceData("IsTimeOut", IsTimeOut(tokenCode)));

                    if (IsTimeOut(tokenCode))
                    {
                        AlterCredential(AlterCredentialMode.REMOVE, tokenCode, null);
                        LogSystem.Debug("remove Credential timeout");
                    }

                    credential = AddCredential(tokenCode, address);
                }
                else
                {
                    // Another thread can remove the entry between the check above and this read,
                    // which leaves credential null.
                    if (!CREDENTIALS.TryGetValue(tokenCode, out credential))
                        LogSystem.Debug("TryGetValue Credential fail. " + LogUtil.TraceData("Credential result", credential));
                }


                if (credential != null)
                {
                    // Every successful lookup, whether cached or new, is queued so its access time
                    // can be sent to ACS.
                    AccessLogCache.Push(credential);
                }
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }
            return credential;
        }

        /// <summary>
        /// Uses the same flow as the overload above, but reads the address from
        /// HttpContext.Current, so it needs an ASP.NET request context.
        /// </summary>
        internal static Credential GetAuthenticated(string tokenCode)
        {
            Credential credential = null;
            try
            {
                string address = GetCurrentAddress();
                if (!CREDENTIALS.ContainsKey(tokenCode) || IsTimeOut(tokenCode)) //Không tồn tại credential hoặc hết hạn
                {
                    LogSystem.Debug("Credential is not exists or timeout____" + LogUtil.TraceData("tokenCode", tokenCode) + "____" + LogUtil.TraceData("CredentialCount", CredentialCount) + "____" + LogUtil.TraceData("address", address) + "____" + LogUtil.TraceData("IsTimeOut", IsTimeOut(tokenCode)));

                    if (IsTimeOut(tokenCode))
                    {
                        AlterCredential(AlterCredentialMode.REMOVE, tokenCode, null);
                        LogSystem.Debug("remove Credential timeout");
                    }

                    credential = AddCredential(tokenCode, address);
                }
                else
                {
                    if (!CREDENTIALS.TryGetValue(tokenCode, out credential))
                        LogSystem.Debug("TryGetValue Credential fail. " + LogUtil.TraceData("Credential result", credential));
                }


                if (credential != null)
                {
                    AccessLogCache.Push(credential);
                }
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }
            return credential;
        }

        /// <summary>
        /// Returns false for an empty token, an empty cache, an absent token or a failed removal.
        /// </summary>
        private static bool RemoveToken(string tokenCode)
        {
            bool result = false;
            try
            {
                if (!String.IsNullOrEmpty(tokenCode) && CREDENTIALS != null && CREDENTIALS.Count > 0)
                {
                    if (CREDENTIALS.ContainsKey(tokenCode))
                    {
                        result = AlterCredential(AlterCredentialMode.REMOVE, tokenCode, null);
                    }
                }
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Add, Edit, Delete Credential
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="tokenCode"></param>
        /// <param name="credential"></param>
        /// <returns></returns>
        private static bool AlterCredential(AlterCredentialMode mode, string tokenCode, Credential credential)
        {
            bool result = false;
            try
            {
                // Only this method changes CREDENTIALS, so holding the lock makes each sequence
                // atomic with respect to every other change.
                lock (LOCK)
                {
                    Credential cre = null;
                    switch (mode)
                    {
                        case AlterCredentialMode.REMOVE:
                            // A missing token is not an error: nothing happens and the method
                            // still returns true.
                            if (CREDENTIALS.ContainsKey(tokenCode))
                            {
                                bool success = CREDENTIALS.TryRemove(tokenCode, out cre);
                                LogSystem.Debug("Remove token " + success + "____" + LogUtil.TraceData(LogUtil.GetMemberName(() => tokenCode), tokenCode));
                                if (AccessLogCache.AccessLogDatas != null && AccessLogCache.AccessLogDatas.Any(o => o.Token.TokenCode == tokenCode))
                                {
                                    // The credential is removed from the access-log list only when
                                    // an entry for this token is queued, and the list is then
                                    // stored in the current thread's data slot.
                                    AccessLogCache.AccessLogDatas.Remove(cre);
                                    Thread.SetData(AccessLogCache.SlotAccessLog, AccessLogCache.AccessLogDatas);
                                }
                                LogSystem.Debug("TickTimer____"
                                   + LogUtil.TraceData(LogUtil.GetMemberName(() => AccessLogCache.AccessLogs), AccessLogCache.AccessLogs)
                                   + LogUtil.TraceData(LogUtil.GetMemberName(() => AccessLogCache.AccessLogDatas), AccessLogCache.AccessLogDatas));
                            }
                            break;

                        // ADD, and any other mode, replaces an existing entry by removing it and
                        // then adding the new object. Because every change runs under the lock,
                        // the new object ends up in the cache.
                        case AlterCredentialMode.ADD:
                        default://Edit
                            if (CREDENTIALS.ContainsKey(tokenCode))
                            {
                                CREDENTIALS.TryRemove(tokenCode, out cre); //chinh sua object
                            }
                            CREDENTIALS.TryAdd(tokenCode, credential);
                            break;
                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Thêm mới Credential
        /// </summary>
        /// <param name="tokenCode"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        private static Credential AddCredential(string tokenCode, string address)
        {
            Credential credential = null;
            try
            {
                CommonParam param = new CommonParam();
                TokenData tokenData = null;

                #region Trường hợp resource gọi trực tiếp đến system (ko qua acs) phải đẩy data acs từ token ra
                // A token code that contains a dot is treated as a JWT. Its UserData claim is
                // deserialized into TokenData, and the token code and a renew code are filled in.
                // For example, "a.b.c" goes through ResourceTokenManager.GetPrincipal, while a
                // code without a dot goes straight to ACS.
                if (!String.IsNullOrEmpty(tokenCode) && tokenCode.Contains("."))
                {
                    ClaimsPrincipal jwtPrincipal = ResourceTokenManager.GetPrincipal(tokenCode);
                    if (jwtPrincipal != null && jwtPrincipal.Identity != null)
                    {
                        Claim tokenClm = jwtPrincipal.FindFirst(ClaimTypes.UserData);
                        if (tokenClm != null)
                        {
                            tokenData = JsonConvert.DeserializeObject<TokenData>(tokenClm.Value);
                            if (tokenData != null && tokenData.User != null)
                            {
                                tokenData.TokenCode = tokenCode;
                                tokenData.RenewCode = GenerateRenewCode(tokenCode, tokenData.LoginAddress);
                            }
                        }
                    }
                }
                #endregion

                // ACS is asked when the JWT path gave no TokenData, or gave one with an empty
                // TokenCode, as when the claim's user was null and the JSON carried no code.
                if (tokenData == null || String.IsNullOrEmpty(tokenData.TokenCode))
                {
                    tokenData = AcsApi.AcsToken.GetAuthenticatedByAddress(tokenCode, address, param);
                }

                if (tokenData != null)
                {
                    credential = new Credential(tokenCode);
                    credential.Token = tokenData;
                    // The cache key is the TokenData's own TokenCode rather than the tokenCode
                    // argument, while the Credential's name is the argument; the JWT path sets
                    // both to the same value.
                    if (!AlterCredential(AlterCredentialMode.ADD, credential.Token.TokenCode, credential))
                    {
                        credential = null;
                    }
                }
                LogSystem.Debug("AddCredential____" + LogUtil.TraceData("tokenCode", tokenCode) + "____" + LogUtil.TraceData("address", address) + "____" + LogUtil.TraceData("result", credential));
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }

            return credential;
        }

        /// <summary>
        /// Hashes "tokenCode-identityName" with SHA-256 and returns that hash written twice. When
        /// identityName is empty, a new GUID takes its place, so the result differs on every call.
        /// A blank tokenCode or an error gives an empty string.
        /// </summary>
        internal static string GenerateRenewCode(string tokenCode, string identityName = "")
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(tokenCode))
                {
                    string txt = string.Format("{0}-{1}", tokenCode, (!String.IsNullOrEmpty(identityName) ? identityName : Guid.NewGuid().ToString()));
                    string hash = HashProcessor.HashSHA256(txt, "");
                    return string.Format("{0}{1}", hash, hash);
                }
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Tra ve trang thai tokenData con hieu luc hay khong
        /// </summary>
        /// <param name="tokenCode"></param>
        /// <returns></returns>
        private static bool IsTimeOut(string tokenCode)
        {
            bool result = false;
            try
            {
                // A blank or uncached token counts as not timed out; callers check whether it
                // exists separately.
                if (!String.IsNullOrWhiteSpace(tokenCode) && CREDENTIALS != null && CREDENTIALS.ContainsKey(tokenCode)) //tra ve true neu ton tai trong du lieu tokendata
                {
                    Credential cre = null;

                    CREDENTIALS.TryGetValue(tokenCode, out cre);

                    // A null stored credential, an unset expiry (DateTime.MinValue) or an expiry
                    // before the local current time all count as expired.
                    result = cre == null || cre.Token.ExpireTime == DateTime.MinValue || cre.Token.ExpireTime < DateTime.Now;

                    if (result)
                    {
                        LogSystem.Debug(LogUtil.TraceData("isTimeOut", result) + "____" + LogUtil.TraceData("credential", cre));
                    }
                }
                else
                {
                    LogSystem.Debug("IsTimeOut return fail. Tokencode khong ton tai trong du lieu tokendata____" + LogUtil.TraceData("tokenCode", tokenCode) + "____" + LogUtil.TraceData("CredentialCount", CredentialCount));
                }
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Reads the request through the MS_HttpContext property, so this only works when hosted on
        /// System.Web. With X-Forwarded-For, the last entry in the list is taken, and "x, y" gives
        /// " y" with its leading space kept; without that header REMOTE_ADDR is used. Any failure
        /// yields null.
        /// </summary>
        private static string GetAddress(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            string result = null;
            try
            {
                HttpRequestBase request = ((System.Web.HttpContextWrapper)actionContext.Request.Properties["MS_HttpContext"]).Request;

                string address = request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (!string.IsNullOrEmpty(address))
                {
                    string[] addresses = address.Split(',');
                    int lastIndex = addresses.Length - 1;
                    address = addresses[lastIndex];
                }
                else
                {
                    address = request.ServerVariables["REMOTE_ADDR"];
                }
                result = address;
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }
            return result;
        }
        /// <summary>
        /// Follows the same address rule as GetAddress, but reads the request from
        /// HttpContext.Current.
        /// </summary>
        private static string GetCurrentAddress()
        {
            string result = null;
            try
            {
                string address = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (!string.IsNullOrEmpty(address))
                {
                    string[] addresses = address.Split(',');
                    int lastIndex = addresses.Length - 1;
                    address = addresses[lastIndex];
                }
                else
                {
                    address = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
                }
                result = address;
            }
            catch (Exception ex)
            {
                LogSystem.Error(ex);
            }
            return result;
        }

        #endregion


        #region Access log

        /// <summary>
        /// Sets up the access-log timer once. AccessLogCache.Time of -1 means not yet configured,
        /// so any non-negative value returns early without taking the lock.
        /// </summary>
        internal static void ScanAccessLog()
        {
            try
            {
                if (AccessLogCache.Time >= 0)
                    return;

                lock (LOCK)
                {
                    // Checked again inside the lock, so two callers cannot both configure the
                    // timer. If the setting fails to parse, Time stays -1, a warning is logged and
                    // the next call tries again.
                    if (AccessLogCache.Time == -1)
                    {
                        AccessLogCache.Time = int.Parse(ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.Scheduler.ScanAccessLogJob"] ?? "0");
                        // A positive period starts a timer that fires after 5 seconds and then
                        // every Time milliseconds. A period of 0 starts nothing, and since 0 is
                        // non-negative, later calls return early.
                        if (AccessLogCache.Time > 0 && timer == null)
                        {
                            timer = new Timer(AccessTickTimer, null, 5000, AccessLogCache.Time);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogSystem.Warn(ex);
            }
        }

        /// <summary>
        /// This async void timer callback catches every exception, including those raised after the
        /// await, because an unhandled exception from an async void method is raised on the thread
        /// pool.
        /// </summary>
        private static async void AccessTickTimer(object state)
        {
            try
            {

                Thread.SetData(AccessLogCache.SlotAccessLog, AccessLogCache.AccessLogDatas);
                if (AccessLogCache.AccessLogDatas != null && AccessLogCache.AccessLogDatas.Count > 0)
                {

                    LogSystem.Debug("---------CredentialAccessTickTimer---------- Du lieu token dong bo thoi gian tac dong cuoi cung truoc khi xu ly: " + (AccessLogCache.AccessLogDatas != null ? AccessLogCache.AccessLogDatas.Count : 0) + "--------------------");
                    // Sends the TokenData of all popped credentials to ACS in one call; a false
                    // result is only logged as a warning.
                    List<Credential> credentials = AccessLogCache.Pop();
                    //goi api dong bo du lieu thoi gian tac dong
                    List<TokenData> tokenDatas = credentials.Select(o => o.Token).ToList();
                    CommonParam param = new CommonParam();
                    var result = await AcsCredentialAccess.Set(tokenDatas, param);


                    if (!result)
                    {
                        LogSystem.Warn("Goi api dong bo du lieu thoi gian tac dong he thong that bai____" + LogUtil.TraceData(LogUtil.GetMemberName(() => param), param) + LogUtil.TraceData(LogUtil.GetMemberName(() => tokenDatas), tokenDatas));
                    }

                    LogSystem.Debug("----------CredentialAccessTickTimer--------- Du lieu token dong bo thoi gian tac dong cuoi cung con lai sau khi xu ly: " + (AccessLogCache.AccessLogDatas != null ? AccessLogCache.AccessLogDatas.Count : 0) + "--------------------");
                }
            }
            catch (Exception ex)
            {
                LogSystem.Warn(ex);
            }
        }


        internal static void CreateTimerWriteLogRam()
        {
            try
            {
                // The lock and the null check ensure only one memory-logging timer is ever
                // created. It fires after 5 seconds and then every TIME_WRITE_LOG_RAM
                // milliseconds. If the setting yields 0, no timer starts, and a later call can try
                // again.
                lock (LOCK)
                {
                    if (Constants.TIME_WRITE_LOG_RAM > 0)
                    {

                        if (Constants.TIME_WRITE_LOG_RAM > 0 && timerWriteLogRam == null)
                        {
                            timerWriteLogRam = new Timer(TimerWriteLogRamTick, null, 5000, Constants.TIME_WRITE_LOG_RAM);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogSystem.Warn(ex);
            }
        }

        private static void TimerWriteLogRamTick(object state)
        {
            try
            {
                LogSystem.Debug("TimerWriteLogRamTick.1");
                System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
                // Logs one session line joined by "____": system code, version, private memory in
                // MiB, an empty field, the local IPv4 addresses and the customer code. For
                // example, 52428800 bytes is logged as 50.
                LogSession.Info(String.Format("{0}____{1}____{2}____{3}____{4}____{5}",
                    Constants.RESOURCE_SYSTEM_CODE,
                    Constants.RESOURCE_VERSION,
                    (decimal)process.PrivateMemorySize64 / (1024 * 1024),
                    "",
                    GetIpLocal(),
                    Constants.RESOURCE_CUSTOMER_CODE));
                LogSystem.Debug("TimerWriteLogRamTick.2");
            }
            catch (Exception ex)
            {
                LogSystem.Warn(ex);
            }
        }

        /// <summary>
        /// Resolves this host's name through DNS and joins its IPv4 addresses with commas. A DNS
        /// failure is thrown to TimerWriteLogRamTick, which logs it as a warning.
        /// </summary>
        private static string GetIpLocal()
        {
            string result = "";
            IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());
            if (localIPs != null && localIPs.Count() > 0)
            {
                result = string.Join(",", localIPs.Where(k => k.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(k => k.ToString()));
                if (result.EndsWith(","))
                {
                    result = result.Substring(0, result.Length - 2);
                }
            }
            return result;
        }
        #endregion
    }
}
