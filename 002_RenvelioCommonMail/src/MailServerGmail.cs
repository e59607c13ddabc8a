/*
 * Presets Gmail's SMTP host, port 587 and SSL; User and Password stay unset.
 */
namespace Renvelio.Common.Mail
{
    public class MailServerGmail : MailServerAbstract
    {
        public MailServerGmail()
        {
            this.Host = "smtp.gmail.com";
            this.Port = 587;
            this.SSL = true;
        }
    }
}
