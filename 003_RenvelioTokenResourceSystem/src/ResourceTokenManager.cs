using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Renvelio.Common.Logging;

namespace Renvelio.Token.ResourceSystem
{
    /// <summary>
    /// Reads a token that a system signed itself: a JWT signed with HMAC-SHA256 under the secret
    /// in the setting JwtSecretKey.
    /// </summary>
    class ResourceTokenManager
    {
        /// <summary>
        /// Returns the token's principal, or null (logged) when the signature or the lifetime is
        /// not valid.
        /// </summary>
        internal static ClaimsPrincipal GetPrincipal(string token)
        {
            ClaimsPrincipal result = null;
            try
            {
                TokenValidationParameters parameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 },
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Constants.JWT_SECRET_KEY))
                };
                SecurityToken validatedToken;
                result = new JwtSecurityTokenHandler().ValidateToken(token, parameters, out validatedToken);
            }
            catch (Exception ex)
            {
                LogSystem.Warn(ex);
            }
            return result;
        }
    }
}
