/*
 * Writes a group code string into the GROUP_CODE property by reflection; a missing or non-string
 * property throws inside and the exception is absorbed.
 */
using System;

namespace Renvelio.Backend.EFMODEL
{
    public class GroupCodeDecorator
    {
        public static void Set<RAW>(RAW raw, string groupCode)
        {
            try
            {
                System.Reflection.PropertyInfo pinfo = typeof(RAW).GetProperty("GROUP_CODE");
                pinfo.SetValue(raw, groupCode);
            }
            catch (Exception ex)
            {

            }
        }
    }
}
