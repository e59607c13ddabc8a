using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using Renvelio.Token.ResourceSystem;

namespace Example.Controllers
{
    /// <summary>
    /// Admits only tokens that carry the ADMIN role.
    /// </summary>
    public class AdminOnlyAttribute : ApiAuthenticationWithRoleFilter
    {
        public AdminOnlyAttribute()
            : base(new List<string> { "ADMIN" })
        {
        }
    }

    public class UserController : ApiController
    {
        /// <summary>
        /// The login name of the user whose token the filter admitted.
        /// </summary>
        [HttpGet, ApiAuthenticationFilter]
        public string Me()
        {
            return ((Credential)HttpContext.Current.User.Identity).Token.User.LoginName;
        }

        [HttpGet, ApiAuthenticationFilter, AllowAnonymous]
        public string Ping()
        {
            return "pong";
        }

        [HttpGet, AdminOnly]
        public string Admin()
        {
            return ((Credential)HttpContext.Current.User.Identity).Token.User.LoginName;
        }
    }
}
