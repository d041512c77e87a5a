/*
 * Integration tests for UpdaterCore that build Prism-style instance folders in a per-test temp
 * directory and drive discovery, inspection, update and rollback against them. Release data comes
 * from a local HttpListener that Serve starts on a port picked in the constructor; tests that
 * never call Serve leave the listener stopped. Most tests take a Snapshot of every file before
 * acting and compare it afterwards to prove that a refused, failed or repeated update left the
 * disk unchanged. Dispose closes the listener before deleting the temp tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BuildUpUpdater;
using Xunit;

namespace BuildUpUpdater.Tests
{
    public sealed class UpdaterTests : IDisposable
    {
        private const string Script = "# BuildUp helper revision: 1\nWrite-Host BuildUp\n";
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own folder and
        /// listener.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener server = new HttpListener();
        private readonly string url;

        public UpdaterTests()
        {
            // Binding to port 0 lets the OS choose a free loopback port; the probe is stopped at
            // once so the HttpListener in Serve can claim that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            // Only tests that called Serve have a running listener; closing it makes the pending
            // GetContext throw, which ends the serve loop.
            if (server.IsListening) server.Close();
            Directory.Delete(temp, true);
        }

        private static string Payload(string url, string minecraft = "1.21.1", string script = Script)
        {
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(script));
            // Both helper scripts carry the same encoded text, so a test can compare either
            // written file against Script.
            return "{\"minecraft\":\"" + minecraft + "\",\"neoforge\":\"21.1.65\",\"public_url\":\"" + url + "\",\"update-pack.ps1\":\"" + encoded + "\",\"update-prism.ps1\":\"" + encoded + "\"}";
        }

        private UpdaterCore Core()
        {
            return new UpdaterCore(Payload(url));
        }

        private string CreateInstance(string parent, string folder, string packUrl = null, string command = null)
        {
            string root = Path.Combine(temp, parent, folder);
            Directory.CreateDirectory(Path.Combine(root, ".minecraft"));
            // A null command installs the expected pre-launch helper call; tests pass another
            // command to simulate an instance whose helper is missing or different.
            File.WriteAllText(Path.Combine(root, "instance.cfg"), "[General]\nname=" + folder + "\nOverrideCommands=true\nPreLaunchCommand=" + (command ?? "powershell -ExecutionPolicy Bypass -File \"$INST_MC_DIR\\update-pack.ps1\"") + "\n");
            // The profile starts at NeoForge 21.1.50 with a cachedVersion entry, which
            // UpdateRaisesNeoForgeAndWritesTheScriptsOnce expects to be removed.
            File.WriteAllText(Path.Combine(root, "mmc-pack.json"), "{\"components\":[{\"uid\":\"net.minecraft\",\"version\":\"1.21.1\"},{\"cachedVersion\":\"21.1.50\",\"uid\":\"net.neoforged\",\"version\":\"21.1.50\"}],\"formatVersion\":1}");
            // An empty packUrl omits bue-client.json to model a non-BuildUp instance; null points
            // it at the local server, always with a trailing slash.
            if (packUrl != "") File.WriteAllText(Path.Combine(root, ".minecraft", "bue-client.json"), "{\"public_url\":\"" + (packUrl ?? url) + "/\",\"minecraft\":\"1.21.1\"}");
            return root;
        }

        /// <summary>Answers every request with current.json's body; with null it never answers.</summary>
        private void Serve(string body)
        {
            // HttpListener prefixes must end with a slash.
            server.Prefixes.Add(url + "/");
            server.Start();
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    try { context = server.GetContext(); } catch (Exception) { return; }
                    // The unanswered request stays open until the listener is closed, so the
                    // client can only give up through cancellation.
                    if (body == null) continue;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        private Dictionary<string, string> Snapshot()
        {
            // Keys are full paths and values are Base64 file contents, so comparing two snapshots
            // detects added, removed and changed files alike.
            return Directory.GetFiles(temp, "*", SearchOption.AllDirectories).ToDictionary(p => p, p => Convert.ToBase64String(File.ReadAllBytes(p)));
        }

        [Fact]
        public void EmbeddedPayloadStartsTheUpdater()
        {
            using (Stream stream = typeof(UpdaterCore).Assembly.GetManifestResourceStream("payload.json"))
            using (StreamReader reader = new StreamReader(stream))
            {
                UpdaterCore core = new UpdaterCore(reader.ReadToEnd());
                // The embedded NeoForge version must have exactly three numeric parts, as in
                // 21.1.65.
                Assert.Matches(@"^\d+\.\d+\.\d+$", core.Get("neoforge"));
                Assert.Contains("# BuildUp helper revision: 1", Encoding.UTF8.GetString(Convert.FromBase64String(core.Get("update-pack.ps1"))));
            }
        }

        [Theory]
        [InlineData("1.21", Script)]
        [InlineData("1.21.1", "")]
        public void BrokenPayloadIsRefused(string minecraft, string script)
        {
            // A two-part Minecraft version or an empty helper script must both make the
            // constructor throw IOException.
            Assert.Throws<IOException>(() => new UpdaterCore(Payload(url, minecraft, script)));
        }

        [Fact]
        public void DiscoverFindsThePackOnceAndNamesBrokenPackFolders()
        {
            string pack = CreateInstance("Prism/instances", "BuildUp");
            CreateInstance("Prism/instances", "Vanilla", "");
            CreateInstance("Prism/instances", "Broken", null, "echo hi");
            UpdaterCore core = Core();
            // The pack is reachable twice, through the Prism root and directly, yet must be listed
            // once; the nonexistent path must add no error.
            List<Instance> found = core.Discover(new[] { Path.Combine(temp, "Prism"), pack, Path.Combine(temp, "missing") });
            Assert.Equal(new[] { pack }, found.Select(i => i.Root));
            // Vanilla has no bue-client.json and is skipped silently, while Broken is a pack whose
            // PreLaunchCommand is "echo hi" and is reported by folder name.
            Assert.Equal("Broken: Der automatische BuildUp-Starthelfer ist in dieser Instanz nicht eingerichtet.", Assert.Single(core.DiscoveryErrors));
        }

        [Fact]
        public void DiscoverFollowsInstanceDir()
        {
            string pack = CreateInstance("Prism/Spiele", "BuildUp");
            // InstanceDir in prismlauncher.cfg redirects the lookup from the default instances
            // folder to Spiele.
            File.WriteAllText(Path.Combine(temp, "Prism", "prismlauncher.cfg"), "[General]\nInstanceDir=Spiele\n");
            Assert.Equal(pack, Assert.Single(Core().Discover(new[] { Path.Combine(temp, "Prism") })).Root);
        }

        [Theory]
        [InlineData("")]
        [InlineData(".minecraft")]
        public void ChosenFolderLeadsToTheInstance(string below)
        {
            string pack = CreateInstance("Prism/instances", "BuildUp");
            // Path.Combine with an empty second part returns pack itself, so this checks both the
            // instance root and its .minecraft subfolder.
            Instance found = Assert.Single(Core().Discover(new[] { Path.Combine(pack, below) }));
            Assert.Equal(pack, found.Root);
            Assert.Equal("BuildUp", found.Name);
            Assert.Equal("21.1.50", found.NeoForge);
        }

        [Fact]
        public void UpdateRaisesNeoForgeAndWritesTheScriptsOnce()
        {
            Serve("{\"minecraft\": \"1.21.1\", \"neoforge\": \"21.1.77\"}");
            UpdaterCore core = Core();
            Instance selected = Assert.Single(core.Discover(new[] { CreateInstance("Prism/instances", "BuildUp") }));
            Instance updated = core.UpdateCancelable(selected, UpdaterCore.EnsureClosed, null, CancellationToken.None, null);
            Assert.Equal("21.1.77", updated.NeoForge);
            string profile = File.ReadAllText(Path.Combine(selected.Root, "mmc-pack.json"));
            // 21.1.50 is raised to the served 21.1.77, and the cachedVersion key must be gone from
            // the rewritten profile.
            Assert.Contains("\"version\":\"21.1.77\"", profile);
            Assert.DoesNotContain("cached", profile);
            Assert.Equal(Script, File.ReadAllText(Path.Combine(selected.Game, "update-pack.ps1")));
            Assert.Equal(Script, File.ReadAllText(Path.Combine(selected.Game, "update-prism.ps1")));
            // The first run must back up exactly one file, the original mmc-pack.json.
            Assert.Equal("mmc-pack.json", Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(selected.Root, "buildup-update-backups"), "*", SearchOption.AllDirectories))));
            Dictionary<string, string> before = Snapshot();
            core.UpdateCancelable(selected, UpdaterCore.EnsureClosed, null, CancellationToken.None, null);
            // A second run against an up-to-date instance must change nothing, not even add a
            // further backup.
            Assert.Equal(before, Snapshot());
        }

        [Theory]
        [InlineData("{\"minecraft\": \"1.21.2\", \"neoforge\": \"21.1.77\"}")]
        [InlineData("{\"minecraft\": \"1.21.1\", \"neoforge\": \"21.2.0\"}")]
        public void ReleaseOfAnotherLineIsRefused(string release)
        {
            Serve(release);
            UpdaterCore core = Core();
            Instance selected = core.Inspect(CreateInstance("Prism/instances", "BuildUp"));
            Dictionary<string, string> before = Snapshot();
            IOException error = Assert.Throws<IOException>(() => core.UpdateCancelable(selected, UpdaterCore.EnsureClosed, null, CancellationToken.None, null));
            Assert.Contains("passen nicht", error.Message);
            Assert.Equal(before, Snapshot());
        }

        [Theory]
        [InlineData("foreign", "gehört nicht")]
        [InlineData("helper", "Starthelfer")]
        [InlineData("patch", "angepasst")]
        [InlineData("games", "zwei Spielordner")]
        public void InspectRefusesInstancesItCannotUpdate(string fault, string message)
        {
            // Each fault breaks one condition: foreign points bue-client.json at another host, and
            // helper swaps the pre-launch script for start.ps1.
            string root = CreateInstance("Prism/instances", "BuildUp", fault == "foreign" ? "https://other.example" : null, fault == "helper" ? "powershell -File \"$INST_MC_DIR\\start.ps1\"" : null);
            if (fault == "patch") Directory.CreateDirectory(Path.Combine(root, "patches"));
            // A patches/net.neoforged.json file models a hand-adjusted NeoForge component.
            if (fault == "patch") File.WriteAllText(Path.Combine(root, "patches", "net.neoforged.json"), "{}");
            // A second folder named minecraft beside .minecraft makes the game folder ambiguous.
            if (fault == "games") Directory.CreateDirectory(Path.Combine(root, "minecraft"));
            Assert.Contains(message, Assert.Throws<IOException>(() => Core().Inspect(root)).Message);
        }

        [Fact]
        public void LocalScriptWithHigherRevisionIsKept()
        {
            Serve("{\"minecraft\": \"1.21.1\", \"neoforge\": \"21.1.77\"}");
            UpdaterCore core = Core();
            Instance selected = core.Inspect(CreateInstance("Prism/instances", "BuildUp"));
            string local = Path.Combine(selected.Game, "update-pack.ps1");
            // Revision 2 is newer than the embedded revision 1, and the CRLF endings let the
            // assertion confirm the file was not rewritten at all.
            File.WriteAllText(local, "# BuildUp helper revision: 2\r\nWrite-Host local\r\n");
            core.UpdateCancelable(selected, UpdaterCore.EnsureClosed, null, CancellationToken.None, null);
            Assert.Equal("# BuildUp helper revision: 2\r\nWrite-Host local\r\n", File.ReadAllText(local));
            // Keeping one newer script must not stop the other helper from being written.
            Assert.Equal(Script, File.ReadAllText(Path.Combine(selected.Game, "update-prism.ps1")));
        }

        [Fact]
        public void FailureAfterTheFirstWriteRollsEveryFileBack()
        {
            UpdaterCore core = Core();
            Instance selected = core.Inspect(CreateInstance("Prism/instances", "BuildUp"));
            Dictionary<string, string> before = Snapshot();
            // The callback receives the count of files written so far; throwing at 3 simulates a
            // failure midway through the update.
            Assert.Throws<IOException>(() => core.Apply(selected, UpdaterCore.EnsureClosed, written => { if (written == 3) throw new IOException("Datenträger voll"); }));
            Dictionary<string, string> after = Snapshot();
            // The lock file and the backups folder are excluded because they may outlive the
            // rollback; every other file must match its state before Apply.
            after.Remove(Path.Combine(selected.Game, "bue-loader-update.lock"));
            Assert.Equal(before, after.Where(item => !item.Key.Contains("buildup-update-backups")).ToDictionary(item => item.Key, item => item.Value));
        }

        [Theory]
        [InlineData("prismlauncher", null, true)]
        [InlineData("java", null, true)]
        [InlineData("javaw", "javaw.exe -cp x.jar cpw.mods.bootstraplauncher.BootstrapLauncher --gameDir C:\\BuildUp", true)]
        [InlineData("java", "java -jar gradle-wrapper.jar build", false)]
        public void BlocksUpdateWhilePrismOrTheGameRuns(string name, string commandLine, bool blocks)
        {
            Assert.Equal(blocks, UpdaterCore.BlocksUpdate(name, commandLine));
        }

        [Fact]
        public void CancelWhileTheServerIsSilentChangesNothing()
        {
            Serve(null);
            UpdaterCore core = Core();
            Instance selected = core.Inspect(CreateInstance("Prism/instances", "BuildUp"));
            Dictionary<string, string> before = Snapshot();
            // The token cancels after 500 ms while the silent server holds the request open.
            using (CancellationTokenSource cancellation = new CancellationTokenSource(500))
                Assert.ThrowsAny<OperationCanceledException>(() => core.UpdateCancelable(selected, UpdaterCore.EnsureClosed, null, cancellation.Token, null));
            // Cancellation during the download must leave every file as it was.
            Assert.Equal(before, Snapshot());
        }
    }
}
