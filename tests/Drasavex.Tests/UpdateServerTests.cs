using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Drasavex.Classes;
using Drasavex.Stubs;
using Xunit;

namespace Drasavex.Tests
{
    // The file list and the server status, read by JSONLib from the update
    // server stand-in that each test starts on a free localhost port.
    public sealed class UpdateServerTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("drasavex-server-").FullName;
        private UpdateServer _server;

        private void Serve(int players = 0, bool gmOnly = false)
        {
            // A test can call Serve twice, so the earlier server is closed first to release its
            // listener.
            _server?.Dispose();
            _server = new UpdateServer(_folder, FreePort(), players, gmOnly);
            _server.Start();
            JSONLib.LauncherAPIUrl = _server.Address + "/api/";
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port. The listener is stopped at once so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _server?.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task FileListGivesEachFileWithItsSizeAndMd5()
        {
            // One file sits in a subfolder, to show that nested paths come back with '/'.
            var files = new[] { ("system/L2.ini", "[Drasavex]\n"), ("system/maps/world.dat.zip", new string('x', 3000)) };
            foreach (var (path, text) in files)
            {
                string full = Path.Combine(_folder, "gamefiles", path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, text);
            }
            Serve();

            // The list arrives as a list of lists, which is flattened and then sorted by path to
            // pair with files, already in that order.
            var list = JSONLib.FilesList.FromJson(await JSONLib.GetFilesListJson()).SelectMany(l => l).OrderBy(f => f.FilePath).ToList();

            Assert.Equal(files.Select(f => f.Item1), list.Select(f => f.FilePath));
            foreach (var ((path, text), entry) in files.Zip(list))
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(_folder, "gamefiles", path));
                // Both texts are ASCII, and WriteAllText writes UTF-8 without a byte-order mark,
                // so the character count equals the byte size.
                Assert.Equal(text.Length, entry.FileSize);
                // The expected hash is the lowercase hex MD5 of the bytes on disk, without dashes.
                Assert.Equal(BitConverter.ToString(MD5.HashData(bytes)).Replace("-", "").ToLowerInvariant(), entry.Hash);
            }
        }

        [Fact]
        public async Task StatusReadsOnlineWithPlayersAndGmOnly()
        {
            Serve(players: 42);
            var status = JSONLib.ServerStatus.FromJson(await JSONLib.GetServerLiveStatus());
            Assert.Equal((true, false), (status.Online, status.IsGmOnly));
            Assert.Equal(42, JSONLib.ServerOnlineStatus.FromJson(await JSONLib.GetServerPlayersOnline()).PlayersOnline);

            // A second server in GM-only mode, with no players given.
            Serve(gmOnly: true);
            status = JSONLib.ServerStatus.FromJson(await JSONLib.GetServerLiveStatus());
            Assert.Equal((true, true), (status.Online, status.IsGmOnly));
        }

        [Fact]
        public async Task NothingListeningGivesEmptyStatusAndAFailedFileList()
        {
            // A port that was free a moment ago has nothing listening on it.
            JSONLib.LauncherAPIUrl = "http://localhost:" + FreePort() + "/api/";

            // An unreachable server gives an empty status string, while the file list request
            // throws.
            Assert.Equal("", await JSONLib.GetServerLiveStatus());
            await Assert.ThrowsAsync<HttpRequestException>(JSONLib.GetFilesListJson);
        }
    }
}
