/*
 * Variant of the token authorization attribute that also requires a role. A request passes when
 * anonymous access is allowed on the action or controller, or when its TokenCode header resolves
 * to a credential holding at least one of the role codes given to the constructor. It reads the
 * token only from the TokenCode header and calls CredentialStore.ScanAccessLog on every request
 * before checking. Failures and exceptions end in a 401 response with a Basic challenge.
 */
using Renvelio.Core;
using Renvelio.Token.Core;
using Renvelio.Token.ResourceSystem.AcsApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Renvelio.Token.ResourceSystem
{
    public class ApiAuthenticationWithRoleFilter : System.Web.Http.AuthorizeAttribute
    {
        /// <summary>
        /// Role codes this filter accepts. Each is compared to a role's RoleCode using the list's
        /// default string equality, so case matters.
        /// </summary>
        readonly List<string> _allowRoles;

        public ApiAuthenticationWithRoleFilter(List<string> roles)
        {
            _allowRoles = roles;
        }

        public override void OnAuthorization(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            try
            {
                if (actionContext == null)
                    throw new ArgumentNullException("actionContext");

                // Runs before the anonymous check, so anonymous requests also trigger it.
                CredentialStore.ScanAccessLog();

                if (AuthorizationDisabled(actionContext) || AuthenticateRequest(actionContext))
                {
                    return;
                }

                HandleUnauthorizedRequest(actionContext);
            }
            catch (Exception ex)
            {
                Renvelio.Common.Logging.LogSystem.Error(ex);
                if (actionContext != null)
                    actionContext.Response = CreateUnauthorizedResponse(actionContext.Request);
            }
        }

        private HttpResponseMessage CreateUnauthorizedResponse(HttpRequestMessage request)
        {
            var response = new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.Unauthorized,
                RequestMessage = request,
            };

            response.Headers.Add("WWW-Authenticate", "Basic");
            return response;
        }

        protected override void HandleUnauthorizedRequest(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            if (actionContext == null)
                throw new ArgumentNullException("actionContext");

            actionContext.Response = CreateUnauthorizedResponse(actionContext.ControllerContext.Request);
        }

        private static bool AuthorizationDisabled(HttpActionContext actionContext)
        {
            return actionContext.ActionDescriptor.GetCustomAttributes<System.Web.Http.AllowAnonymousAttribute>().Any()
                   || actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<System.Web.Http.AllowAnonymousAttribute>().Any();
        }

        private bool AuthenticateRequest(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            bool result = false;
            try
            {
                var requestHeader = actionContext.ControllerContext.Request.Headers;
                // No Authorization header is read here. Without a TokenCode header the request is
                // rejected.
                if (requestHeader.Contains("TokenCode"))
                {
                    string tokenCode = requestHeader.GetValues("TokenCode").First();
                    Credential credentials = CredentialStore.GetAuthenticated(tokenCode, actionContext);

                    // A valid token that lacks an allowed role is rejected the same way as an
                    // unknown token.
                    if (credentials != null && VerifyRole(credentials))
                    {
                        // The credential becomes the principal's identity with no roles attached.
                        // The role check has already happened above.
                        HttpContext.Current.User = new System.Security.Principal.GenericPrincipal(credentials, null);
                        result = true;
                    }
                    else
                    {
                        Renvelio.Common.Logging.LogSystem.Debug("AuthenticateRequest fail.Khong get duoc credentials hoac credentials khong co thong tin role duoc quyen truy cap theo tokenCode.");
                    }
                }
                else
                {
                    Renvelio.Common.Logging.LogSystem.Debug("AuthenticateRequest fail. Request headers of HttpActionContext not Contains param TokenCode");
                }
            }
            catch (Exception ex)
            {
                Renvelio.Common.Logging.LogSystem.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns true as soon as any of the token's roles is in the allowed list. For example,
        /// allowed ["ADMIN"] and token roles ["USER", "ADMIN"] give true. A null allowed list or
        /// null token roles give false. The credential must be non-null, which AuthenticateRequest
        /// checks before calling this.
        /// </summary>
        private bool VerifyRole(Credential credentials)
        {
            bool result = false;

            if (_allowRoles == null || credentials.Token.RoleDatas == null)
                return false;

            if (credentials.Token.RoleDatas.Any(a => _allowRoles.Contains(a.RoleCode)))
                return true;

            return result;
        }
    }
}
