/*
 * Runs MailProbe.CheckBoth against a live local mail server. Each test starts from the first
 * default catalog preset, with every host pointed at localhost and fixed IMAP and POP ports. Each
 * test sets its own SMTP port and security mode. Two tests expect a login to succeed, and one
 * expects a wrong password to throw.
 */
using System.IO;
using Xunit;

namespace DalveTor.Tests
{
    // Needs the Dovecot that tests/run starts on these ports.
    public class MailProbeTests
    {
        private const string User = "probe@example.test";

        private static ServerPreset Server(string smtpSecurity, int smtpPort)
        {
            // The preset is reconfigured in place, so the caller gets the default entry with only
            // these fields changed.
            ServerPreset server = ServerCatalog.Default().Servers[0];
            server.ImapHost = server.PopHost = server.SmtpHost = "localhost";
            server.ImapPort = 10993; server.PopPort = 10995;
            server.SmtpPort = smtpPort; server.SmtpSecurity = smtpSecurity;
            return server;
        }

        [Fact]
        public void ImapWithSmtpStartTlsLogsIn()
        {
            MailProbe.CheckBoth(Server("STARTTLS", 10587), User, "Geheim-123", true);
        }

        [Fact]
        public void Pop3WithSmtpSslTlsLogsIn()
        {
            MailProbe.CheckBoth(Server("SSL/TLS", 10465), User, "Geheim-123", false);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            IOException error = Assert.Throws<IOException>(() => MailProbe.CheckBoth(Server("STARTTLS", 10587), User, "falsch", true));
            // A refused login must surface as an IOException carrying this text, not just any
            // failure.
            Assert.Contains("abgelehnt", error.Message);
        }
    }
}
