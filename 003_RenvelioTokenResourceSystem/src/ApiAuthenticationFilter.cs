/*
 * Web API authorization attribute that lets a request through when the action or controller allows
 * anonymous access, or when a token code resolves to a credential. Otherwise it answers 401 with a
 * Basic challenge. Each request first triggers CredentialStore.ScanAccessLog and
 * CreateTimerWriteLogRam, even anonymous ones. The token is taken from a Bearer Authorization
 * header, or failing that from a TokenCode header. On success the credential becomes the identity
 * of HttpContext.Current.User. Any exception during this ends in a 401 rather than propagating.
 */
using Renvelio.Core;
using Renvelio.Token.Core;
using Renvelio.Token.ResourceSystem.AcsApi;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Renvelio.Token.ResourceSystem
{
    public class ApiAuthenticationFilter : System.Web.Http.AuthorizeAttribute
    {
        public override void OnAuthorization(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            try
            {
                if (actionContext == null)
                    throw new ArgumentNullException("actionContext");

                // These run before the anonymous check, so every request that reaches this filter
                // triggers them.
                CredentialStore.ScanAccessLog();
                CredentialStore.CreateTimerWriteLogRam();

                if (AuthorizationDisabled(actionContext) || AuthenticateRequest(actionContext))
                {
                    // Leaving Response unset is what lets the action run.
                    return;
                }

                HandleUnauthorizedRequest(actionContext);
            }
            catch (Exception ex)
            {
                Renvelio.Common.Logging.LogSystem.Error(ex);
                // A null context is also caught here, so the null check above ends in a log entry
                // and no response is set.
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

            // The challenge advertises Basic even though the token is read from a Bearer header or
            // a custom header.
            response.Headers.Add("WWW-Authenticate", "Basic");
            return response;
        }

        protected override void HandleUnauthorizedRequest(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            if (actionContext == null)
                throw new ArgumentNullException("actionContext");

            actionContext.Response = CreateUnauthorizedResponse(actionContext.ControllerContext.Request);
        }

        /// <summary>
        /// An AllowAnonymous attribute on either the action or its controller is enough to skip
        /// authentication.
        /// </summary>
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
                string tokenCode = "";
                var httpRequest = actionContext.Request;
                var authorization = httpRequest.Headers.Authorization;
                Renvelio.Common.Logging.LogSystem.Debug("Authorization scheme: " + (authorization != null ? authorization.Scheme : "null"));
                // Falls back to the TokenCode header when there is no Authorization header, its
                // parameter is empty, or its scheme is not exactly "Bearer". The comparison is
                // case-sensitive, so "bearer abc" also falls back.
                if (authorization == null || string.IsNullOrEmpty(authorization.Parameter) || authorization.Scheme != "Bearer")
                {
                    if (authorization != null && string.IsNullOrEmpty(authorization.Parameter))
                    {
                        Renvelio.Common.Logging.LogSystem.Debug("Authorization missing Jwt Token. Parameter= " + authorization.Parameter);
                    }

                    var requestHeader = actionContext.ControllerContext.Request.Headers;
                    if (requestHeader != null && requestHeader.Contains("TokenCode"))
                    {
                        // Only the first TokenCode value is used when the header appears more than
                        // once.
                        tokenCode = requestHeader.GetValues("TokenCode").First();
                    }
                }
                else
                {
                    Renvelio.Common.Logging.LogSystem.Debug("Authorization has Jwt Token.");
                    tokenCode = authorization.Parameter;
                }

                if (!string.IsNullOrEmpty(tokenCode))
                {
                    Credential credentials = CredentialStore.GetAuthenticated(tokenCode, actionContext);
                    if (credentials != null)
                    {
                        // The Credential is used as the principal's identity and no roles are
                        // attached, so role checks on this principal find none.
                        HttpContext.Current.User = new System.Security.Principal.GenericPrincipal(credentials, null);
                        result = true;
                    }
                    else
                    {
                        Renvelio.Common.Logging.LogSystem.Debug("AuthenticateRequest fail.Khong get duoc credentials theo tokenCode.");
                    }
                }
                else
                {
                    Renvelio.Common.Logging.LogSystem.Debug("AuthenticateRequest fail. Request headers of HttpActionContext not Contains param TokenCode or Authorization is null");
                }
            }
            catch (Exception ex)
            {
                // Any failure while resolving the token counts as not authenticated and leads to a
                // 401.
                Renvelio.Common.Logging.LogSystem.Error(ex);
            }
            return result;
        }
    }
}
