/*
 * Sets IS_ACTIVE to 1 by reflection only when its current value is null, so an existing value is
 * kept.
 */
using System;

namespace Renvelio.Backend.EFMODEL
{
    public class IsActiveDecorator
    {
        public static void Set<RAW>(RAW raw)
        {
            try
            {
                System.Reflection.PropertyInfo pinfo = typeof(RAW).GetProperty("IS_ACTIVE");
                // A non-nullable property never reads as null, so it is left unchanged.
                if (pinfo.GetValue(raw) == null)
                {
                    pinfo.SetValue(raw, (short)1);
                }
            }
            catch (Exception ex)
            {

            }
        }
    }
}
