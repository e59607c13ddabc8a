/*
 * Each test instance starts its own aiosmtpd on a free loopback port, with a fresh temporary
 * maildir, and waits until the port accepts connections. Dispose kills the server and deletes the
 * folder, so no mail carries over between tests. The tests send through a server object pointed at
 * that port. They then read the single delivered file to check its headers, recipients, body and
 * attachment. They also check that incomplete mail throws before anything is delivered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Renvelio.Common.Mail;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Sends through a local SMTP server (Debian's aiosmtpd) that stores each mail in a maildir.
    /// </summary>
    public class MailTests : IDisposable
    {
        /// <summary>
        /// A Guid in the name keeps each instance's maildir apart from the others.
        /// </summary>
        private readonly string maildir = Path.Combine(Path.GetTempPath(), "mail-" + Guid.NewGuid());
        private readonly Process smtp;
        private readonly int port;

        public MailTests()
        {
            // Port 0 lets the system pick a free port. The listener is stopped once the port is
            // read, so aiosmtpd can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // After -c come the handler class and the maildir folder it stores mail in.
            smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + maildir) { UseShellExecute = false });
            // Up to 100 connection tries, 100 ms apart, wait about 10 s. If the server never
            // listens, the constructor still returns and the test fails when sending.
            for (int n = 0; n < 100; n++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // The server is stopped before its folder is deleted with everything inside.
            smtp.Kill();
            if (Directory.Exists(maildir))
                Directory.Delete(maildir, true);
        }

        private MailServerAbstract LocalServer()
        {
            // The GMAIL type only supplies an instance. Whatever it presets, the fields below
            // point it at the local server without SSL.
            MailServerAbstract server = MailServerFactory.CreateServer(MailServerAbstract.MailServerType.GMAIL);
            server.Host = "127.0.0.1";
            server.Port = port;
            server.SSL = false;
            server.User = "sender";
            server.Password = "secret";
            return server;
        }

        [Fact]
        public void MailArrivesWithRecipientsSubjectBodyAndAttachment()
        {
            Mail mail = new Mail { FromEmail = "sender@example.com", Subject = "Monthly report", Body = "See the attached file." };
            // SetTo splits on ';' and returns true when the addresses are accepted. The raw mail
            // joins them with ", ".
            Assert.True(mail.SetTo("a@example.com;b@example.com"));
            Assert.True(mail.SetCC("c@example.com"));
            Assert.True(mail.SetBCC("d@example.com"));
            Assert.True(mail.SetAttachment(Encoding.ASCII.GetBytes("attached text"), "note.txt"));

            Assert.True(mail.SendMail(LocalServer()));

            // Single() also asserts that exactly one mail arrived in new/, where the Mailbox
            // handler puts delivered mail.
            string raw = File.ReadAllText(Directory.GetFiles(Path.Combine(maildir, "new")).Single());
            Assert.Contains("To: a@example.com, b@example.com", raw);
            Assert.Contains("Cc: c@example.com", raw);
            // The local server writes X-RcptTo from the SMTP envelope. It shows the BCC recipient
            // d was sent the mail, while the next line shows the message itself carries no Bcc
            // header.
            Assert.Contains("X-RcptTo: a@example.com, b@example.com, c@example.com, d@example.com", raw);
            Assert.DoesNotContain("Bcc:", raw);
            Assert.Contains("Subject: Monthly report", raw);
            // The body part is base64-encoded text/plain. The regex takes the first run of
            // non-space characters after "base64" that follows "text/plain".
            string body = Regex.Match(raw, @"text/plain.*?base64\s+(\S+)", RegexOptions.Singleline).Groups[1].Value;
            Assert.EndsWith("See the attached file.", Encoding.UTF8.GetString(Convert.FromBase64String(body)));
            Assert.Contains("filename=note.txt", raw);
            // The attachment's bytes must appear base64-encoded in the raw mail.
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("attached text")), raw);
        }

        [Fact]
        public void IncompleteMailIsRefused()
        {
            Mail mail = new Mail { FromEmail = "sender@example.com" };
            // An invalid address is refused and leaves no recipient, so SendMail throws with
            // ParamName "this.ListTo".
            Assert.False(mail.SetTo("not an address"));
            Assert.Equal("this.ListTo", Assert.Throws<ArgumentNullException>(() => mail.SendMail(LocalServer())).ParamName);

            mail.SetTo("a@example.com");
            MailServerAbstract server = LocalServer();
            // A user of only whitespace counts as missing, and ParamName names the user and
            // password pair.
            server.User = " ";
            Assert.Equal("mailServer.UserPassword", Assert.Throws<ArgumentNullException>(() => mail.SendMail(server)).ParamName);
            // Neither refused send may have delivered anything: new/ is absent or empty.
            Assert.False(Directory.Exists(Path.Combine(maildir, "new")) && Directory.GetFiles(Path.Combine(maildir, "new")).Any());
        }
    }
}
