/*
 * Holds SMTP settings and sends one message per SendMail call to all configured recipients. It
 * connects over the given host, port and SSL setting, and logs in with the sender address as the
 * user name.
 */
using System.Net;
using System.Net.Mail;

namespace SelviTo
{
    class Mail
    {
        private string _from;
        private string[] _to;
        private string _smtpHost;
        private string _password;
        private bool _ssl;
        private int _port;

        public Mail(string From, string Password, string SmtpHost, bool SSL, int Port, string[] To)
        {
            _from = From;
            _to = To;
            _smtpHost = SmtpHost;
            _password = Password;
            _ssl = SSL;
            _port = Port;
        }

        public void SendMail(string body, string subject, bool html)
        {
            SmtpClient smtp = new SmtpClient();
            smtp.Port = _port;
            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
            smtp.UseDefaultCredentials = false;
            smtp.EnableSsl = _ssl;
            smtp.Host = _smtpHost;
            // The sender address doubles as the login name, with the stored password.
            smtp.Credentials = new NetworkCredential(_from, _password);

            MailMessage mm = new MailMessage()
            {
                Body = body,
                From = new MailAddress(_from),
                IsBodyHtml = html,
                Subject = subject
            };

            // Each entry is added to the same message, so every recipient gets one shared mail.
            foreach (string to in _to)
            {
                mm.To.Add(to);
            }

            // Both objects are disposed even when Send throws, and the exception still reaches the
            // caller.
            try
            {
                smtp.Send(mm);
            }
            finally
            {
                mm.Dispose();
                smtp.Dispose();
            }
        }
    }
}
