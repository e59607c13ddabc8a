/*
 * Sets IS_DELETE to the short value 0 by reflection, overwriting whatever it held; exceptions such
 * as a missing property are absorbed.
 */
using System;

namespace Renvelio.Backend.EFMODEL
{
    public class IsDeleteDecorator
    {
        public static void Set<RAW>(RAW raw)
        {
            try
            {
                System.Reflection.PropertyInfo pinfo = typeof(RAW).GetProperty("IS_DELETE");
                pinfo.SetValue(raw, (short)0);
            }
            catch (Exception ex)
            {

            }
        }
    }
}
