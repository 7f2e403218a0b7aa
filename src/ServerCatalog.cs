/*
 * Holds the mail server presets that are stored as JSON in the common application data folder.
 * Load returns a built-in catalog with one preset when no file exists. It throws
 * InvalidDataException for an existing file that is null, has another schema version, or lists no
 * servers. Save creates the folder first and then writes indented JSON. IsAdministrator reports
 * whether the current Windows identity is in the Administrators role.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace DalveTor
{
    public sealed class ServerCatalog
    {
        internal static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalveTor", "servers.json");

        public int SchemaVersion { get; set; } = 1;
        public List<ServerPreset> Servers { get; set; } = new List<ServerPreset>();

        public static ServerCatalog Default()
        {
            ServerPreset mailcow = new ServerPreset
            {
                Id = "mailcow", Name = "Mailcow", DefaultProtocol = "IMAP",
                ImapHost = "mail.example", ImapPort = 993,
                PopHost = "mail.example", PopPort = 995,
                SmtpHost = "mail.example", SmtpPort = 587, SmtpSecurity = "STARTTLS"
            };
            return new ServerCatalog { Servers = new List<ServerPreset> { mailcow } };
        }

        public static ServerCatalog Load()
        {
            // Only a missing file gives the default, and the default is not written to disk here.
            if (!File.Exists(FilePath)) return Default();
            // By default System.Text.Json matches property names case-sensitively, so the JSON
            // keys must be exactly SchemaVersion and Servers. A file that omits SchemaVersion
            // keeps the initializer value 1 and passes the check below.
            ServerCatalog loaded = JsonSerializer.Deserialize<ServerCatalog>(File.ReadAllText(FilePath));
            if (loaded == null || loaded.SchemaVersion != 1) throw new InvalidDataException("Die Serverliste " + FilePath + " hat ein unbekanntes Format (SchemaVersion).");
            if (loaded.Servers == null || loaded.Servers.Count == 0) throw new InvalidDataException("Die Serverliste " + FilePath + " enthält keinen Mailserver.");
            return loaded;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }

        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
