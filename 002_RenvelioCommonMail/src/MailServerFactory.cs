/*
 * Maps a MailServerType to a preset server: GMAIL and OUTLOOK give their subclasses, while YAHOO
 * or any other value returns null, which callers must check before SendMail.
 */
namespace Renvelio.Common.Mail
{
    public static class MailServerFactory
    {
        public static MailServerAbstract CreateServer(MailServerAbstract.MailServerType type)
        {
            MailServerAbstract server = null;
            if (type == MailServerAbstract.MailServerType.GMAIL)
            {
                server = new MailServerGmail();
            }
            else if (type == MailServerAbstract.MailServerType.OUTLOOK)
            {
                server = new MailServerOutlook();
            }

            return server;
        }
    }
}
