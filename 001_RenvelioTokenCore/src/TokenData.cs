using System;
using System.Collections.Generic;

namespace Renvelio.Token.Core
{
    /// <summary>
    /// A token as the access-control service hands it out, with its user and roles.
    /// </summary>
    public class TokenData
    {
        public string TokenCode { get; set; }
        public string RenewCode { get; set; }
        public string LoginAddress { get; set; }
        public UserData User { get; set; }
        public DateTime ExpireTime { get; set; }
        public DateTime? LastAccessTime { get; set; }
        public List<RoleData> RoleDatas { get; set; }
    }
}
