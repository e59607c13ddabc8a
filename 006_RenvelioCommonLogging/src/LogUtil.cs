using System;
using System.Linq.Expressions;
using Newtonsoft.Json;

namespace Renvelio.Common.Logging
{
    public class LogUtil
    {
        private static readonly JsonSerializerSettings SETTINGS = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        /// <summary>
        /// "name: value", with the value as JSON; a value that cannot be serialized is written with
        /// ToString.
        /// </summary>
        public static string TraceData(string name, object value)
        {
            string data;
            try
            {
                data = JsonConvert.SerializeObject(value, SETTINGS);
            }
            catch (Exception)
            {
                data = value.ToString();
            }
            return name + ": " + data;
        }

        /// <summary>
        /// The name of the member read by the expression, as in GetMemberName(() => x).
        /// </summary>
        public static string GetMemberName<T>(Expression<Func<T>> expression)
        {
            return ((MemberExpression)expression.Body).Member.Name;
        }
    }
}
