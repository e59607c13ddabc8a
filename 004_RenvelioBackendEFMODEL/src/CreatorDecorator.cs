/*
 * Writes one creator string into both CREATOR and MODIFIER, which are looked up by reflection on
 * the compile-time type RAW.
 */
using System;
using System.Reflection;

namespace Renvelio.Backend.EFMODEL
{
    public class CreatorDecorator
    {
        public static void Set<RAW>(RAW raw, string creator)
        {
            try
            {
                PropertyInfo pinfo = typeof(RAW).GetProperty("CREATOR");
                PropertyInfo pinfom = typeof(RAW).GetProperty("MODIFIER");
                pinfo.SetValue(raw, creator);
                // If MODIFIER is absent, CREATOR stays set.
                pinfom.SetValue(raw, creator);
            }
            catch (Exception ex)
            {

            }
        }
    }
}
