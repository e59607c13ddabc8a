using System.Collections.Generic;

namespace Renvelio.Core
{
    /// <summary>
    /// Messages and bug codes gathered along a call.
    /// </summary>
    public class CommonParam
    {
        public List<string> Messages { get; set; }
        public List<string> BugCodes { get; set; }

        public CommonParam()
        {
            Messages = new List<string>();
            BugCodes = new List<string>();
        }
    }
}
