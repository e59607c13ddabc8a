/*
 * Builds and sends one email over SMTP from settings held on the instance. Callers set sender,
 * subject, body and encodings through properties, add recipients with the semicolon-splitting
 * SetTo, SetCC and SetBCC, add attachments with SetAttachment, then call SendMail with a
 * MailServerAbstract. SendMail turns the server into an SmtpClient, then copies the stored fields
 * into a new MailMessage through the private Set helpers, so any missing required setting surfaces
 * as an exception. Recipients and attachments stay in their lists after sending, so a later
 * SendMail reuses them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Renvelio.Common.Mail
{
    public class Mail
    {

        public string FromEmail { get; set; }
        public string FromName { get; set; }
        public string Subject { get; set; }
        public Encoding SubjectEncoding { get; set; }
        public string Body { get; set; }
        public Encoding BodyEncoding { get; set; }
        /// <summary>
        /// These lists are public fields that callers may replace with null; every Set method and
        /// private helper checks for null before use.
        /// </summary>
        public List<Attachment> ListAttachment = new List<Attachment>();
        public List<MailAddress> ListTo = new List<MailAddress>();
        public List<MailAddress> ListCC = new List<MailAddress>();
        public List<MailAddress> ListBCC = new List<MailAddress>();
        public bool IsBodyHtml { get; set; }

        /// <summary>
        /// Wraps the bytes in a MemoryStream and stores it as a named attachment; returns false
        /// instead of throwing when construction fails, for example when data is null.
        /// </summary>
        public bool SetAttachment(byte[] data, string name)
        {
            bool rs = false;
            try
            {
                MemoryStream stream = new MemoryStream(data);
                if (ListAttachment == null)
                {
                    ListAttachment = new List<Attachment>();
                }
                ListAttachment.Add(new Attachment(stream, name));
                rs = true;
            }
            catch (Exception)
            {
                rs = false;
            }
            return rs;
        }
        public bool SetTo(string to)
        {
            bool rs = false;
            try
            {
                if (ListTo == null)
                {
                    ListTo = new List<MailAddress>();
                }
                if (!String.IsNullOrWhiteSpace(to))
                {
                    List<string> listTo = to.Split(';').ToList();
                    foreach (string item in listTo)
                    {
                        ListTo.Add(new MailAddress(item));
                    }

                    rs = true;
                }
            }
            catch (Exception)
            {
                rs = false;
            }

            return rs;
        }
        /// <summary>
        /// Same splitting, return value and partial-add behaviour as SetTo, applied to ListCC.
        /// </summary>
        public bool SetCC(string cc)
        {
            bool rs = false;
            try
            {
                if (ListCC == null)
                {
                    ListCC = new List<MailAddress>();
                }
                if (!String.IsNullOrWhiteSpace(cc))
                {
                    List<string> listCC = cc.Split(';').ToList();
                    foreach (string item in listCC)
                    {
                        ListCC.Add(new MailAddress(item));
                    }

                    rs = true;
                }
            }
            catch (Exception)
            {
                rs = false;
            }

            return rs;
        }
        /// <summary>
        /// Same splitting, return value and partial-add behaviour as SetTo, applied to ListBCC.
        /// </summary>
        public bool SetBCC(string bcc)
        {
            bool rs = false;
            try
            {
                if (ListBCC == null)
                {
                    ListBCC = new List<MailAddress>();
                }
                if (!String.IsNullOrWhiteSpace(bcc))
                {
                    List<string> listBCC = bcc.Split(';').ToList();
                    foreach (string item in listBCC)
                    {
                        ListBCC.Add(new MailAddress(item));
                    }

                    rs = true;
                }
            }
            catch (Exception)
            {
                rs = false;
            }

            return rs;
        }

        /// <summary>
        /// Returns true or throws: the catch rethrows, so callers see failures only as exceptions
        /// from ConfigServer, SetFrom, SetTo, address parsing or SmtpClient.Send.
        /// </summary>
        public bool SendMail(MailServerAbstract mailServer)
        {
            bool rs = true;
            try
            {
                if (mailServer == null)
                    throw new ArgumentNullException("mailServer");
                // Server settings are validated first, so a bad host, port or credential throws
                // before any message field is read.
                SmtpClient client = ConfigServer(mailServer);
                MailMessage message = new MailMessage();
                message.IsBodyHtml = this.IsBodyHtml;
                SetFrom(message);
                SetSubject(message);
                SetAttach(message);
                SetBody(message);
                // SetTo throws when ListTo is empty, so nothing is sent without a To recipient
                // even when CC or BCC are filled.
                SetTo(message);
                SetCC(message);
                SetBCC(message);
                client.Send(message);
                rs = true;
            }
            catch (Exception)
            {
                throw;
            }

            return rs;
        }

        /// <summary>
        /// Requires non-blank User and Password, a positive Port and a non-blank Host, checked in
        /// that order; the first missing one throws ArgumentNullException carrying its name.
        /// Servers from MailServerFactory preset host, port and SSL but no credentials, so callers
        /// must set User and Password before sending.
        /// </summary>
        private static SmtpClient ConfigServer(MailServerAbstract mailServer)
        {
            SmtpClient client = new SmtpClient();
            if (!String.IsNullOrWhiteSpace(mailServer.User)
                && !String.IsNullOrWhiteSpace(mailServer.Password)
            )
            {
                client.Credentials = new NetworkCredential(mailServer.User, mailServer.Password);
            }
            else
            {
                throw new ArgumentNullException("mailServer.UserPassword");
            }

            if (mailServer.Port > 0)
            {
                client.Port = mailServer.Port;
            }
            else
            {
                throw new ArgumentNullException("mailServer.Port");
            }

            if (!String.IsNullOrWhiteSpace(mailServer.Host))
            {
                client.Host = mailServer.Host;
            }
            else
            {
                throw new ArgumentNullException("mailServer.Host");
            }

            client.EnableSsl = mailServer.SSL;
            return client;
        }
        private void SetFrom(MailMessage message)
        {
            if (this.FromEmail != null)
            {
                // The display name falls back to the address itself when FromName is null.
                message.From = new MailAddress(this.FromEmail, this.FromName != null ? this.FromName : this.FromEmail);
            }
            else
            {
                throw new ArgumentNullException("this.FromEmail");
            }
        }
        private void SetSubject(MailMessage message)
        {
            // A blank subject is not copied onto the message; the encoding defaults to UTF-8 when
            // SubjectEncoding is unset.
            if (!String.IsNullOrWhiteSpace(Subject))
            {
                message.Subject = Subject;
            }
            message.SubjectEncoding = (this.SubjectEncoding != null ? SubjectEncoding : Encoding.UTF8);
        }
        private void SetAttach(MailMessage message)
        {
            // The same Attachment objects and their streams are handed to the message, not copies.
            if (ListAttachment != null && ListAttachment.Count > 0)
            {
                foreach (Attachment item in ListAttachment)
                {
                    message.Attachments.Add(item);
                }
            }
        }
        private void SetBody(MailMessage message)
        {
            // A blank body is not copied; BodyEncoding defaults to UTF-8 when unset.
            if (!String.IsNullOrWhiteSpace(Body))
            {
                message.Body = Body;
            }
            message.BodyEncoding = (this.BodyEncoding != null ? BodyEncoding : Encoding.UTF8);
        }
        private void SetTo(MailMessage message)
        {
            if (ListTo != null && ListTo.Count > 0)
            {
                foreach (MailAddress item in ListTo)
                {
                    message.To.Add(item);
                }
            }
            else
            {
                throw new ArgumentNullException("this.ListTo");
            }
        }
        private void SetCC(MailMessage message)
        {
            // CC and BCC are optional; a null or empty list adds nothing.
            if (ListCC != null && ListCC.Count > 0)
            {
                foreach (MailAddress item in ListCC)
                {
                    message.CC.Add(item);
                }
            }
        }
        private void SetBCC(MailMessage message)
        {
            if (ListBCC != null && ListBCC.Count > 0)
            {
                foreach (MailAddress item in ListBCC)
                {
                    message.Bcc.Add(item);
                }
            }
        }
    }
}
