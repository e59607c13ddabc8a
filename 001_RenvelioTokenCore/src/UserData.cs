/*
 * Carries a user's login and user names, application code, GCode, email and mobile as settable
 * strings, with no checks.
 */
namespace Renvelio.Token.Core
{
    public class UserData
    {
        public string LoginName { get; set; }
        public string UserName { get; set; }
        public string ApplicationCode { get; set; }
        public string GCode { get; set; }
        public string Email { get; set; }
        public string Mobile { get; set; }
    }
}
