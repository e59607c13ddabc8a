/*
 * Writes a modifier string into the APP_MODIFIER property by reflection; any failure, such as a
 * missing property, leaves the object unchanged.
 */
using System;

namespace Renvelio.Backend.EFMODEL
{
    public class AppModifierDecorator
    {
        public static void Set<RAW>(RAW raw, string modifier)
        {
            try
            {
                System.Reflection.PropertyInfo pinfom = typeof(RAW).GetProperty("APP_MODIFIER");
                pinfom.SetValue(raw, modifier);
            }
            catch (Exception ex)
            {

            }
        }
    }
}
