using System.Security.Principal;
using Renvelio.Token.Core;

namespace Renvelio.Token.ResourceSystem
{
    /// <summary>
    /// Thong tin danh tinh nguoi dung
    /// </summary>
    public class Credential : GenericIdentity
    {
        /// <summary>
        /// Token chua thong tin dinh danh + session cua nguoi dung
        /// </summary>
        public TokenData Token { get; set; }

        /// <summary>
        /// Ma ung dung GW
        /// </summary>
        public string ApplicationCode { get; set; }

        public Credential(string name)
            : base(name)
        {
        }
    }
}
