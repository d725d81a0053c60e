// Stand-in for System.Net.Mail.SmtpClient, because Mono's SmtpClient throws on
// UseDefaultCredentials = true ("Default credentials are not supported"). This one keeps the
// flag (an anonymous relay asks for no credentials) and hands the mail on to Mono's own client,
// which reads the port from system.net/mailSettings.
extern alias monosys;

namespace System.Net.Mail
{
    public class SmtpClient : IDisposable
    {
        monosys::System.Net.Mail.SmtpClient client;

        public SmtpClient(string host) { client = new monosys::System.Net.Mail.SmtpClient(host); }

        public bool UseDefaultCredentials { get; set; }

        public void Send(MailMessage message) { client.Send(message); }

        public void Dispose() { client.Dispose(); }
    }
}
