/*
 * Tests how ServerCatalog loads, saves and validates its presets. xUnit builds a new instance for
 * each test, so the constructor and Dispose run around every test. Each test sets the static
 * FilePath to a file inside its own temporary folder, and Dispose deletes that folder.
 */
using System;
using System.IO;
using Xunit;

namespace DalveTor.Tests
{
    public class ServerCatalogTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits) gives each test a folder no other test uses, so no
        /// file exists there until Save writes one.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ServerCatalogTests() { ServerCatalog.FilePath = Path.Combine(folder, "DalveTor", "servers.json"); }

        /// <summary>
        /// The existence check covers tests that never saved. The recursive delete removes the
        /// nested folder and its file.
        /// </summary>
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void LoadWithoutFileGivesDefault()
        {
            // Assert.Single fails unless exactly one preset comes back.
            ServerPreset server = Assert.Single(ServerCatalog.Load().Servers);
            Assert.Equal("mailcow", server.Id);
            server.Validate();
        }

        [Fact]
        public void SaveThenLoadGivesSameServers()
        {
            ServerCatalog catalog = ServerCatalog.Default();
            ServerPreset second = catalog.Servers[0].Clone();
            second.Id = "zweiter"; second.Name = "Zweiter"; second.DefaultProtocol = "POP3"; second.PopHost = "pop.example"; second.SmtpPort = 465; second.SmtpSecurity = "SSL/TLS";
            catalog.Servers.Add(second);
            catalog.Save();

            ServerCatalog loaded = ServerCatalog.Load();
            Assert.Equal(2, loaded.Servers.Count);
            // With strict set to true, every member of each preset must match, and the loaded list
            // may carry no extra members.
            Assert.Equivalent(catalog.Servers, loaded.Servers, true);
        }

        [Fact]
        public void LoadRefusesOtherSchemaVersionOrEmptyList()
        {
            // The preset list here is valid, so the version number alone must cause the refusal.
            new ServerCatalog { SchemaVersion = 2, Servers = ServerCatalog.Default().Servers }.Save();
            Assert.Throws<InvalidDataException>(() => ServerCatalog.Load());
            // A bare catalog overwrites the same file, this time testing the empty-list refusal.
            new ServerCatalog().Save();
            Assert.Throws<InvalidDataException>(() => ServerCatalog.Load());
        }

        [Fact]
        public void ValidateRefusesEachBrokenRule()
        {
            // Each lambda breaks one rule on a fresh default preset, so each throw is caused by
            // that rule alone. The port values 0, 65536 and -1 lie outside the TCP port range of 1
            // to 65535.
            Action<ServerPreset>[] breaks =
            {
                s => s.Name = " ",
                s => s.DefaultProtocol = "EWS",
                s => s.ImapHost = "",
                s => s.PopHost = null,
                s => s.SmtpHost = "",
                s => s.ImapPort = 0,
                s => s.PopPort = 65536,
                s => s.SmtpPort = -1,
                s => s.SmtpSecurity = "TLS",
            };
            foreach (Action<ServerPreset> broken in breaks)
            {
                ServerPreset server = ServerCatalog.Default().Servers[0];
                broken(server);
                Assert.Throws<InvalidDataException>(() => server.Validate());
            }
        }
    }
}
