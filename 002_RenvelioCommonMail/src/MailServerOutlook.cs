/*
 * Presets the smtp.live.com host, port 587 and SSL; User and Password stay unset.
 */
namespace Renvelio.Common.Mail
{
    public class MailServerOutlook : MailServerAbstract
    {
        public MailServerOutlook()
        {
            this.Host = "smtp.live.com";
            this.Port = 587;
            this.SSL = true;
        }
    }
}
