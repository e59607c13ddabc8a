/*
 * Holds only a role's code, the one field a role carries.
 */
namespace Renvelio.Token.Core
{
    public class RoleData
    {
        public string RoleCode { get; set; }
    }
}
