/*
 * Writes one creator string into both APP_CREATOR and APP_MODIFIER, which are looked up by
 * reflection on the compile-time type RAW.
 */
using System;
using System.Reflection;

namespace Renvelio.Backend.EFMODEL
{
    public class AppCreatorDecorator
    {
        public static void Set<RAW>(RAW raw, string creator)
        {
            try
            {
                PropertyInfo pinfo = typeof(RAW).GetProperty("APP_CREATOR");
                PropertyInfo pinfom = typeof(RAW).GetProperty("APP_MODIFIER");
                pinfo.SetValue(raw, creator);
                // If APP_MODIFIER is absent, APP_CREATOR stays set.
                pinfom.SetValue(raw, creator);
            }
            catch (Exception ex)
            {

            }
        }
    }
}
