/*
 * Describes one mail server: its IMAP, POP3 and SMTP hosts and ports, the default protocol and the
 * SMTP encryption mode. Clone makes an independent copy. Validate stops at the first broken rule
 * and throws InvalidDataException with a German message.
 */
using System.IO;

namespace DalveTor
{
    public sealed class ServerPreset
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DefaultProtocol { get; set; }
        public string ImapHost { get; set; }
        public int ImapPort { get; set; }
        public string PopHost { get; set; }
        public int PopPort { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpSecurity { get; set; }

        public ServerPreset Clone()
        {
            // The copy is shallow, but every field is a string or an int, so setting a property on
            // the copy leaves the original unchanged.
            return (ServerPreset)MemberwiseClone();
        }

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Name)) throw new InvalidDataException("Bitte einen Namen für den Mailserver eingeben.");
            // The comparison is exact and case-sensitive, so "imap" or null fails.
            if (DefaultProtocol != "IMAP" && DefaultProtocol != "POP3") throw new InvalidDataException("Standardprotokoll muss IMAP oder POP3 sein.");
            CheckServer("IMAP", ImapHost, ImapPort);
            CheckServer("POP3", PopHost, PopPort);
            CheckServer("SMTP", SmtpHost, SmtpPort);
            if (SmtpSecurity != "STARTTLS" && SmtpSecurity != "SSL/TLS") throw new InvalidDataException("SMTP-Verschlüsselung muss STARTTLS oder SSL/TLS sein.");
        }

        private static void CheckServer(string kind, string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host)) throw new InvalidDataException(kind + "-Server fehlt.");
            // For example, ports 0 and 65536 fail, while 1 and 65535 pass.
            if (port < 1 || port > 65535) throw new InvalidDataException(kind + "-Port muss zwischen 1 und 65535 liegen.");
        }
    }
}
