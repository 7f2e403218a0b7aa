/*
 * Checks a mail account's credentials by logging in over real connections. It first runs a receive
 * check over direct TLS, using IMAP with AUTHENTICATE PLAIN or POP3 with USER/PASS, and then an
 * SMTP AUTH PLAIN check. Each failed step throws an IOException with a German message, so the
 * caller learns of success only because no exception is thrown. Connect supplies TCP clients with
 * 8-second connect, read and write limits. MailText reads and writes CRLF lines over either the
 * plain stream or the TLS stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace DalveTor
{
    internal static class MailProbe
    {
        public static void CheckBoth(ServerPreset server, string user, string password, bool useImap)
        {
            // Validation runs before any socket is opened, and the receive check must pass before
            // SMTP is tried.
            server.Validate();
            if (useImap) CheckImap(server.ImapHost, server.ImapPort, user, password);
            else CheckPop3(server.PopHost, server.PopPort, user, password);
            CheckSmtp(server.SmtpHost, server.SmtpPort, server.SmtpSecurity, user, password);
        }

        private static void CheckPop3(string host, int port, string user, string password)
        {
            using (var client = Connect(host, port))
            using (var ssl = new SslStream(client.GetStream(), false))
            {
                // Only TLS 1.2 is offered and certificate revocation is checked, and the host name
                // is the name the server certificate must match.
                ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
                var text = new MailText(ssl);
                if (!text.ReadLine().StartsWith("+OK", StringComparison.OrdinalIgnoreCase)) throw new IOException("POP3-Begrüßung ungültig.");
                text.WriteLine("USER " + user);
                if (!text.ReadLine().StartsWith("+OK", StringComparison.OrdinalIgnoreCase)) throw new IOException("POP3-Benutzer abgelehnt.");
                text.WriteLine("PASS " + password);
                if (!text.ReadLine().StartsWith("+OK", StringComparison.OrdinalIgnoreCase)) throw new IOException("POP3-Anmeldung abgelehnt. Mailcow-Adresse und Kennwort prüfen.");
                text.WriteLine("QUIT");
            }
        }

        private static TcpClient Connect(string host, int port)
        {
            var client = new TcpClient();
            var async = client.BeginConnect(host, port, null, null);
            // If the connect has not finished within 8 seconds, the client is closed to drop the
            // pending attempt; otherwise EndConnect raises errors such as a refused connection.
            if (!async.AsyncWaitHandle.WaitOne(8000)) { client.Close(); throw new IOException(host + ":" + port + " antwortet nicht."); }
            client.EndConnect(async);
            client.ReceiveTimeout = 8000;
            client.SendTimeout = 8000;
            return client;
        }

        private static void CheckImap(string host, int port, string user, string password)
        {
            using (var client = Connect(host, port))
            using (var ssl = new SslStream(client.GetStream(), false))
            {
                ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
                var text = new MailText(ssl);
                if (!text.ReadLine().StartsWith("* OK", StringComparison.OrdinalIgnoreCase)) throw new IOException("IMAP-Begrüßung ungültig.");
                text.WriteLine("A001 AUTHENTICATE PLAIN");
                // The server answers a line starting with "+" when it is ready for the SASL data.
                if (!text.ReadLine().StartsWith("+")) throw new IOException("IMAP erlaubt AUTH PLAIN nicht.");
                // The SASL PLAIN payload is an empty authorization id, NUL, user, NUL, password.
                // For example, user "a" and password "b" give bytes 00 61 00 62, which encode as
                // "AGEAYg==".
                text.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password)));
                // Untagged lines such as capability updates are skipped until the A001 status line
                // arrives.
                if (!text.ReadTagged("A001").StartsWith("A001 OK", StringComparison.OrdinalIgnoreCase)) throw new IOException("IMAP-Anmeldung abgelehnt. Mailcow-Adresse und Kennwort prüfen.");
                text.WriteLine("A002 LOGOUT");
            }
        }

        private static void CheckSmtp(string host, int port, string security, string user, string password)
        {
            using (var client = Connect(host, port))
            {
                // The match is exact. For STARTTLS the greeting and EHLO are exchanged in
                // plaintext, and TLS starts only after the 220 reply to STARTTLS.
                if (security == "STARTTLS")
                {
                    var plain = new MailText(client.GetStream());
                    if (!plain.ReadSmtp().StartsWith("220")) throw new IOException("SMTP-Begrüßung ungültig.");
                    plain.WriteLine("EHLO outlook-setup.local");
                    if (!plain.ReadSmtp().StartsWith("250")) throw new IOException("SMTP-EHLO abgelehnt.");
                    plain.WriteLine("STARTTLS");
                    if (!plain.ReadSmtp().StartsWith("220")) throw new IOException("SMTP STARTTLS nicht verfügbar.");
                }
                // The SslStream wraps the same network stream, and disposing it also closes that
                // stream.
                using (var ssl = new SslStream(client.GetStream(), false))
                {
                    ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
                    var text = new MailText(ssl);
                    // With SSL/TLS the 220 greeting arrives only inside the encrypted channel.
                    if (security == "SSL/TLS" && !text.ReadSmtp().StartsWith("220")) throw new IOException("SMTP-Begrüßung ungültig.");
                    // EHLO is sent again because the server announces its extensions, including
                    // AUTH, anew after TLS starts.
                    text.WriteLine("EHLO outlook-setup.local");
                    if (!text.ReadSmtp().StartsWith("250")) throw new IOException("SMTP-EHLO nach TLS abgelehnt.");
                    text.WriteLine("AUTH PLAIN " + Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password)));
                    // 235 is the SMTP reply code for a successful login.
                    if (!text.ReadSmtp().StartsWith("235")) throw new IOException("SMTP-Anmeldung abgelehnt. Mailcow-Adresse und Kennwort prüfen.");
                    text.WriteLine("QUIT");
                }
            }
        }

        /// <summary>
        /// Bytes are read one at a time, so a line read never takes in data beyond its newline.
        /// This matters for STARTTLS, where the bytes after the 220 line belong to the TLS
        /// handshake.
        /// </summary>
        private sealed class MailText
        {
            private readonly Stream stream;
            public MailText(Stream stream) { this.stream = stream; }
            public string ReadLine()
            {
                var bytes = new List<byte>();
                // A line may hold at most 8192 bytes and ends at LF, with any trailing CR trimmed.
                while (bytes.Count < 8192)
                {
                    int value = stream.ReadByte();
                    if (value < 0) throw new IOException("Verbindung unerwartet geschlossen.");
                    if (value == '\n') return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                    bytes.Add((byte)value);
                }
                throw new IOException("Serverantwort zu lang.");
            }
            public void WriteLine(string line)
            {
                var data = Encoding.UTF8.GetBytes(line + "\r\n");
                stream.Write(data, 0, data.Length);
                // The flush makes sure the command is sent before the caller blocks waiting for
                // the reply.
                stream.Flush();
            }
            public string ReadTagged(string tag)
            {
                // At most 30 lines are read while looking for the tag.
                for (int i = 0; i < 30; i++)
                {
                    string line = ReadLine();
                    if (line.StartsWith(tag + " ", StringComparison.OrdinalIgnoreCase)) return line;
                }
                throw new IOException("IMAP-Antwort ohne Abschluss.");
            }
            /// <summary>
            /// In a multi-line SMTP reply each line but the last has '-' at index 3. All lines are
            /// consumed and the first is returned, for example "250-host", "250 AUTH PLAIN" returns
            /// "250-host".
            /// </summary>
            public string ReadSmtp()
            {
                string result;
                string line = ReadLine();
                if (line.Length < 4) throw new IOException("SMTP-Antwort ungültig.");
                result = line;
                while (line[3] == '-')
                {
                    line = ReadLine();
                    if (line.Length < 4) throw new IOException("SMTP-Antwort ungültig.");
                }
                return result;
            }
        }
    }
}
