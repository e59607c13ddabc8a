/*
 * Supplies the token resource system's settings from the application's appSettings. The two
 * integer settings are parsed on first access and cached in private fields. The string settings
 * are ACS endpoint URIs, the system, version and customer codes, and the JWT key; they are read
 * once when the class is first used, and a missing key gives null.
 */
using System;
using System.Configuration;
using Renvelio.Token.Core;
using Renvelio.Common.Logging;

namespace Renvelio.Token.ResourceSystem
{
    class Constants
    {
        internal static int TIME_OUT
        {
            get
            {
                // A non-positive cached value means the setting is not loaded yet. If the key is
                // missing or not numeric, int.Parse throws, the error is logged and 0 is returned,
                // so the parse runs again on every later access. A configured value of 0 or below
                // is also re-read each time.
                if (timeOut <= 0)
                {
                    try
                    {
                        timeOut = int.Parse(ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.AcsTokenGet.Timeout"]);
                    }
                    catch (Exception ex)
                    {
                        LogSystem.Error(ex);
                    }
                }

                return timeOut;
            }
        }

        internal static int TIME_WRITE_LOG_RAM
        {
            get
            {
                if (timeWriteLogRam <= 0)
                {
                    try
                    {
                        // When the key is absent the default 120000 is used, which CredentialStore
                        // passes to a timer as milliseconds (two minutes). A non-numeric value is
                        // logged and yields 0.
                        timeWriteLogRam = int.Parse(ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.TimerWirteLogRam"] ?? "120000");
                    }
                    catch (Exception ex)
                    {
                        LogSystem.Error(ex);
                    }
                }

                return timeWriteLogRam;
            }
        }

        /// <summary>
        /// These static fields are set once, in declaration order, when the class is first touched;
        /// they are never re-read afterwards.
        /// </summary>
        internal static string GET_AUTHENTICATED_BY_ADDRESS_URI = ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.AcsTokenGet.Uri.GetAuthenticatedByAddress"];
        internal static string GET_CREDENTIAL_DATA_URI = ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.AcsTokenGet.Uri.GetCredentialData"];
        internal static string SET_CREDENTIAL_DATA_URI = ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.AcsTokenGet.Uri.SetCredentialData"];
        internal static string SET_CREDENTIAL_ACCESS_URI = ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.AcsTokenGet.Uri.SetCredentialAccessTime"];
        internal static string ACS_BASE_URI = ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.AcsTokenGet.Uri.Base"];

        internal static string RESOURCE_SYSTEM_CODE = ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.ResourceSystemCode"];
        internal static string RESOURCE_VERSION = ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.Version"];
        internal static string RESOURCE_CUSTOMER_CODE = ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.CustomerCode"];
        internal static string JWT_SECRET_KEY = ConfigurationManager.AppSettings["Renvelio.Token.ResourceSystem.JwtSecretKey"];

        /// <summary>
        /// Zero marks the value as not yet loaded, which the getters above rely on.
        /// </summary>
        private static int timeOut = 0;
        private static int timeWriteLogRam = 0;
    }
}
