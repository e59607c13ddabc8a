/*
 * Holds the SMTP host, port, credentials and SSL flag read by Mail.ConfigServer; the protected
 * constructor leaves creation to subclasses that preset them.
 */
namespace Renvelio.Common.Mail
{
    public abstract class MailServerAbstract
    {
        public enum MailServerType
        {
            GMAIL,
            OUTLOOK,
            YAHOO
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public bool SSL { get; set; }

        protected MailServerAbstract()
        {
            
        }
    }
}
