/*
 * Writes a modifier string into the MODIFIER property by reflection; any failure, such as a
 * missing property, leaves the object unchanged.
 */
using System;
using System.Reflection;

namespace Renvelio.Backend.EFMODEL
{
    public class ModifierDecorator
    {
        public static void Set<RAW>(RAW raw, string modifier)
        {
            try
            {
                PropertyInfo pinfom = typeof(RAW).GetProperty("MODIFIER");
                pinfom.SetValue(raw, modifier);
            }
            catch (Exception ex)
            {

            }
        }
    }
}
