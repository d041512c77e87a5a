/*
 * Checks an update payload, finds matching launcher instances on disk, and installs the payload's
 * helper scripts and a raised loader version into them. The constructor parses and checks the
 * payload. RefreshRelease fetches the server's current.json and overwrites the payload's
 * "neoforge" value. Apply then uses that value as the minimum loader version, so it must run after
 * RefreshRelease, and UpdateCancelable enforces that order. Apply re-inspects the instance, holds
 * a lock file, and works out which files actually change. It backs those files up, writes each one
 * atomically, verifies the bytes, and rolls back in reverse order on any failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BuildUpUpdater
{
    /// <summary>
    /// Root is the instance folder and Game is its ".minecraft" or "minecraft" subfolder; NeoForge
    /// holds the loader version that Profile read from mmc-pack.json.
    /// </summary>
    public sealed class Instance
    {
        public string Root;
        public string Game;
        public string Name;
        public string NeoForge;

        /// <summary>
        /// Returning Name lets lists and combo boxes show the instance's display name directly.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class UpdaterCore
    {
        /// <summary>
        /// MaxJsonLength caps the input at 4194304 characters (4 MiB), and Deserialize throws on
        /// anything longer.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4194304 };
        /// <summary>
        /// This object holds the flag that the timer callback and the request thread share; it is
        /// an int so Interlocked can read and set it.
        /// </summary>
        private sealed class TimeoutState { public int timedOut; }
        /// <summary>
        /// ResolveRelease overwrites the "neoforge" entry, so every later Get("neoforge") returns
        /// the server's version rather than the file's.
        /// </summary>
        public readonly Dictionary<string, object> Payload;
        /// <summary>
        /// Discover clears this list at the start of each call, so it only describes the most
        /// recent scan.
        /// </summary>
        public readonly List<string> DiscoveryErrors = new List<string>();

        public UpdaterCore(string json)
        {
            Payload = Parse(json);
            // Both versions must have exactly three numeric parts, so "1.21.1" passes and "1.21"
            // fails. A helper script that is not valid base64 throws FormatException from Convert
            // rather than IOException.
            if (!Regex.IsMatch(Get("minecraft"), @"^\d+\.\d+\.\d+$") || !Regex.IsMatch(Get("neoforge"), @"^\d+\.\d+\.\d+$")) throw new IOException("Die Update-Datei enthält ungültige Versionsangaben. Bitte lade sie erneut herunter.");
            foreach (string required in new[] { "update-pack.ps1", "update-prism.ps1" })
                if (Convert.FromBase64String(Get(required)).Length == 0) throw new IOException("Die Update-Datei ist unvollständig.");
        }

        public static Dictionary<string, object> Parse(string json)
        {
            return Json.Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// A missing key yields "", so any comparison against an absent field fails instead of
        /// throwing.
        /// </summary>
        private static string Value(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        public string Get(string key)
        {
            return Value(Payload, key);
        }

        /// <summary>
        /// The server's release is accepted only if its "minecraft" value matches exactly and its
        /// "neoforge" value shares everything but the last part with the payload's. For example,
        /// with a payload of 21.1.50, a server value of 21.1.77 (or 21.1.10) becomes the new value,
        /// while 21.2.3 is rejected.
        /// </summary>
        public void ResolveRelease(string json)
        {
            Dictionary<string, object> release = Parse(json);
            string neoForge = release == null ? "" : Value(release, "neoforge");
            Version parsed;
            if (release == null || Value(release, "minecraft") != Get("minecraft") || !Regex.IsMatch(neoForge, @"^\d+\.\d+\.\d+$") ||
                !Version.TryParse(neoForge, out parsed) || Regex.Replace(neoForge, @"\.\d+$", "") != Regex.Replace(Get("neoforge"), @"\.\d+$", ""))
                throw new IOException("Die Versionsangaben auf dem Server passen nicht zu diesem BuildUp. Bitte informiere den Packbetreiber.");
            Payload["neoforge"] = neoForge;
        }

        public void RefreshRelease()
        {
            RefreshRelease(CancellationToken.None);
        }

        /// <summary>
        /// Any failure, including a rejected release, is rewrapped as an IOException, except
        /// cancellation, which propagates as OperationCanceledException.
        /// </summary>
        public void RefreshRelease(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            TimeoutState state = new TimeoutState();
            try
            {
                // The trailing slash is trimmed so that exactly one separator ends up before
                // current.json.
                Uri url = new Uri(Get("public_url").TrimEnd('/') + "/current.json");
                // Plain http is allowed only for loopback addresses.
                if (url.Scheme != "https" && (url.Scheme != "http" || !url.IsLoopback)) throw new IOException("Die Pack-Adresse muss HTTPS verwenden.");
                // The OR adds TLS 1.2 to the process-wide set of allowed protocols without
                // removing the others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = request.ReadWriteTimeout = 15000;
                // A 3xx reply is returned instead of followed, and the status check below then
                // rejects it.
                request.AllowAutoRedirect = false;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                // The timer caps the whole exchange at 15 seconds. The request's own timeouts only
                // cover each connect or read step separately.
                TimerCallback cancel = delegate { Interlocked.Exchange(ref state.timedOut, 1); request.Abort(); };
                using (Timer timeout = new Timer(cancel, null, 15000, Timeout.Infinite))
                using (CancellationTokenRegistration registration = cancellation.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Unerwartete Serverantwort.");
                    // A body that fills all 65537 characters is treated as too large, so accepted
                    // replies hold at most 65536 characters.
                    char[] buffer = new char[65537]; int read = 0, r; while (read < buffer.Length && (r = reader.Read(buffer, read, buffer.Length - read)) > 0) read += r;
                    if (read == buffer.Length) throw new IOException("Die Serverantwort ist zu groß.");
                    cancellation.ThrowIfCancellationRequested();
                    // The timer can fire after the body is fully read, so the flag is checked
                    // again before the result is used.
                    if (Interlocked.CompareExchange(ref state.timedOut, 0, 0) != 0) throw new TimeoutException("Der Server hat nicht innerhalb von 15 Sekunden geantwortet.");
                    ResolveRelease(new string(buffer, 0, read));
                }
            }
            catch (Exception error)
            {
                // Cancellation is checked first so a user abort is not reported as a network
                // error. The timeout flag then picks which message to show, which also wraps the
                // TimeoutException thrown above.
                cancellation.ThrowIfCancellationRequested();
                if (Interlocked.CompareExchange(ref state.timedOut, 0, 0) != 0) throw new IOException("Der Server hat nicht innerhalb von 15 Sekunden geantwortet. Es wurde nichts geändert. Bitte versuche es erneut.", error);
                throw new IOException("Die aktuelle NeoForge-Version konnte nicht abgerufen werden. Es wurde nichts geändert. Prüfe deine Internetverbindung und versuche es erneut.\r\n" + error.Message, error);
            }
        }

        public void Update(Instance candidate, Action ensureClosed, Action<string> progress)
        {
            UpdateCancelable(candidate, ensureClosed, progress, CancellationToken.None, null);
        }

        /// <summary>
        /// The steps run in order: ensure processes are closed, refresh the release, call
        /// beginWrite, apply, and re-inspect. The token is checked only between steps; Apply itself
        /// receives no token. The returned instance is re-inspected, so its NeoForge value reflects
        /// the profile just written.
        /// </summary>
        public Instance UpdateCancelable(Instance candidate, Action ensureClosed, Action<string> progress, CancellationToken cancellation, Action beginWrite)
        {
            cancellation.ThrowIfCancellationRequested();
            ensureClosed();
            if (progress != null) progress("Frage die aktuelle NeoForge-Version ab …");
            RefreshRelease(cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (beginWrite != null) beginWrite();
            cancellation.ThrowIfCancellationRequested();
            Apply(candidate, ensureClosed, null, progress);
            return Inspect(candidate.Root);
        }

        /// <summary>
        /// This looks for a line "# BuildUp helper revision: N" after stripping a leading BOM; for
        /// example, "# BuildUp helper revision: 7" gives 7. A missing line or a number that
        /// overflows int gives 0.
        /// </summary>
        private static int HelperRevision(byte[] bytes)
        {
            Match match = Regex.Match(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'), @"(?m)^# BuildUp helper revision: (\d+)\r?$");
            int revision;
            return match.Success && int.TryParse(match.Groups[1].Value, out revision) ? revision : 0;
        }

        /// <summary>
        /// The loop checks the path's full form and every existing ancestor, throwing if any is a
        /// reparse point such as a symlink or junction. Parts that do not exist are skipped.
        /// </summary>
        private static void NoLinks(string path)
        {
            for (DirectoryInfo current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Dieser Ordner ist eine Verknüpfung. Bitte frage den Packbetreiber um Hilfe.");
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Eine Update-Datei ist eine Verknüpfung. Es wurde nichts geändert.");
        }

        /// <summary>
        /// Accepts either the instance folder or its game folder. The bue-client.json metadata must
        /// match the payload's "public_url" (trailing slashes ignored) and "minecraft".
        /// instance.cfg must run the pack helper before launch, and Profile must accept
        /// mmc-pack.json.
        /// </summary>
        public Instance Inspect(string root)
        {
            root = Path.GetFullPath(root);
            // Given ".../Pack/.minecraft" containing bue-client.json, the root becomes ".../Pack".
            if (File.Exists(Path.Combine(root, "bue-client.json"))) root = Directory.GetParent(root).FullName;
            NoLinks(root);
            string game = Path.Combine(root, ".minecraft");
            // When neither folder exists, game points at "minecraft" and reading the metadata then
            // fails.
            if (!Directory.Exists(game)) game = Path.Combine(root, "minecraft");
            else if (Directory.Exists(Path.Combine(root, "minecraft"))) throw new IOException("Die Instanz enthält zwei Spielordner. Bitte frage den Packbetreiber.");
            NoLinks(game);
            string metadataPath = Path.Combine(game, "bue-client.json");
            NoLinks(metadataPath);
            Dictionary<string, object> metadata = Parse(File.ReadAllText(metadataPath));
            if (Value(metadata, "public_url").TrimEnd('/') != Get("public_url").TrimEnd('/') || Value(metadata, "minecraft") != Get("minecraft")) throw new IOException("Dieser Ordner gehört nicht zur passenden BuildUp-Instanz.");
            string configPath = Path.Combine(root, "instance.cfg");
            NoLinks(configPath);
            string config = File.ReadAllText(configPath);
            MatchCollection pre = Regex.Matches(config, @"(?m)^PreLaunchCommand=(.*)\r?$");
            MatchCollection overrides = Regex.Matches(config, @"(?m)^OverrideCommands=(.*)\r?$");
            string command = pre.Count == 1 ? pre[0].Groups[1].Value.Trim() : "";
            // The config needs exactly one PreLaunchCommand that starts with a possibly quoted or
            // path-qualified powershell and passes -File update-pack.ps1, for example powershell
            // -ExecutionPolicy Bypass -File "update-pack.ps1". It also needs exactly one
            // OverrideCommands=true.
            if (pre.Count != 1 ||
                !Regex.IsMatch(command, @"(?i)^\""?(?:""[^""]*[\\/]|[^\s""]*[\\/])?powershell(?:\.exe)?\""?\s+") ||
                !Regex.IsMatch(command, @"(?i)(?:^|\s)-File\s+(?:""(?:[^""]*[\\/])?update-pack\.ps1""|(?:[^\s""]*[\\/])?update-pack\.ps1)(?=\s|""?$)") ||
                overrides.Count != 1 || overrides[0].Groups[1].Value.Trim() != "true")
                throw new IOException("Der automatische BuildUp-Starthelfer ist in dieser Instanz nicht eingerichtet.");
            // Trim also removes the trailing \r that CRLF files leave, since this pattern does not
            // strip it.
            Match nameMatch = Regex.Match(config, @"(?m)^name=(.*)$");
            Instance instance = new Instance { Root = root, Game = game, Name = nameMatch.Success ? nameMatch.Groups[1].Value.Trim() : Path.GetFileName(root) };
            // The returned profile is discarded here; only the NeoForge value Profile sets on the
            // instance is kept.
            Profile(instance);
            return instance;
        }

        /// <summary>
        /// Only the in-memory dictionary is changed; Apply serializes and writes it.
        /// </summary>
        private Dictionary<string, object> Profile(Instance instance)
        {
            string path = Path.Combine(instance.Root, "mmc-pack.json");
            NoLinks(path);
            Dictionary<string, object> profile = Parse(File.ReadAllText(path));
            if (Value(profile, "formatVersion") != "1") throw new IOException("Unbekanntes Prism-Profilformat.");
            // A profile without "components" throws KeyNotFoundException.
            Dictionary<string, object>[] components = ((IEnumerable)profile["components"]).Cast<Dictionary<string, object>>().ToArray();
            Dictionary<string, object>[] minecraft = components.Where(c => Value(c, "uid") == "net.minecraft").ToArray();
            Dictionary<string, object>[] loader = components.Where(c => Value(c, "uid") == "net.neoforged").ToArray();
            string minimum = Get("neoforge");
            // The serializer maps JSON true to bool, which Convert.ToString turns into "True",
            // hence the case-insensitive compare.
            if (minecraft.Length != 1 || loader.Length != 1 || Value(minecraft[0], "version") != Get("minecraft") || Value(minecraft[0], "disabled").Equals("True", StringComparison.OrdinalIgnoreCase) ||
                Value(loader[0], "disabled").Equals("True", StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(minimum, @"^\d+\.\d+\.\d+$") || !Regex.IsMatch(Value(loader[0], "version"), @"^\d+\.\d+\.\d+$") ||
                Regex.Replace(Value(loader[0], "version"), @"\.\d+$", "") != Regex.Replace(minimum, @"\.\d+$", "")) throw new IOException("Die Minecraft- oder NeoForge-Version passt nicht zu diesem Update.");
            if (File.Exists(Path.Combine(instance.Root, "patches", "net.neoforged.json"))) throw new IOException("NeoForge wurde in dieser Instanz angepasst. Bitte frage den Packbetreiber.");
            instance.NeoForge = Value(loader[0], "version");
            // Version compares numerically, so 21.1.9 is lower than 21.1.10. A higher installed
            // version is left as it is.
            if (new Version(instance.NeoForge) < new Version(minimum))
            {
                loader[0]["version"] = minimum;
                // All "cached" keys are dropped, so they no longer carry data from the old
                // version.
                foreach (string cached in loader[0].Keys.Where(k => k.StartsWith("cached", StringComparison.Ordinal)).ToArray()) loader[0].Remove(cached);
            }
            return profile;
        }

        /// <summary>
        /// Each root counts once, compared case-insensitively. Instances are keyed by their
        /// resolved Root, so the same instance reached through two roots appears once. Results are
        /// sorted by Name.
        /// </summary>
        public List<Instance> Discover(IEnumerable<string> launcherRoots, CancellationToken cancellation = default(CancellationToken))
        {
            DiscoveryErrors.Clear();
            Dictionary<string, Instance> found = new Dictionary<string, Instance>(StringComparer.OrdinalIgnoreCase);
            foreach (string launcher in launcherRoots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    // A root that is itself an instance or game folder is inspected directly and
                    // not scanned.
                    if (File.Exists(Path.Combine(launcher, "mmc-pack.json")) || File.Exists(Path.Combine(launcher, "bue-client.json")))
                    {
                        Instance direct = Inspect(launcher);
                        found[direct.Root] = direct;
                        continue;
                    }
                    string instanceBase = Path.Combine(launcher, "instances");
                    if (!Directory.Exists(instanceBase)) instanceBase = launcher;
                    string cfg = Path.Combine(launcher, "prismlauncher.cfg");
                    if (File.Exists(cfg))
                    {
                        Match dir = Regex.Match(File.ReadAllText(cfg), @"(?m)^InstanceDir=(.*)$");
                        if (dir.Success)
                        {
                            string custom = dir.Groups[1].Value.Trim().Trim('"');
                            // A relative InstanceDir resolves against the launcher root;
                            // Path.Combine returns an absolute one unchanged.
                            if (custom.Length > 0) instanceBase = Path.GetFullPath(Path.Combine(launcher, custom));
                        }
                    }
                    NoLinks(instanceBase);
                    if (!Directory.Exists(instanceBase)) continue;
                    foreach (string directory in Directory.GetDirectories(instanceBase))
                    {
                        try
                        {
                            cancellation.ThrowIfCancellationRequested();
                            Instance valid = Inspect(directory);
                            found[valid.Root] = valid;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception error)
                        {
                            // Errors are recorded only for folders that carry bue-client.json, so
                            // unrelated instances are skipped silently.
                            if (File.Exists(Path.Combine(directory, ".minecraft", "bue-client.json")) || File.Exists(Path.Combine(directory, "minecraft", "bue-client.json"))) DiscoveryErrors.Add(Path.GetFileName(directory) + ": " + error.Message);
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error)
                {
                    // Launcher-level errors are recorded only when the root exists, so absent
                    // default locations stay silent.
                    if (Directory.Exists(launcher)) DiscoveryErrors.Add(Path.GetFileName(launcher) + ": " + error.Message);
                }
            }
            return found.Values.OrderBy(i => i.Name).ToList();
        }

        /// <summary>
        /// The launcher process always blocks. A java process whose command line is unknown or
        /// blank also blocks. Otherwise a process blocks only if its command line matches a
        /// launcher entry point, a game or loader package, packwiz-installer or --gameDir.
        /// </summary>
        public static bool BlocksUpdate(string name, string commandLine)
        {
            if (name.Equals("prismlauncher", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrWhiteSpace(commandLine)) return true;
            return Regex.IsMatch(commandLine, @"(?i)org\.(?:prismlauncher|multimc)\.EntryPoint|net\.minecraft\.|cpw\.mods\.bootstraplauncher\.|net\.(?:neoforged|minecraftforge)\.|packwiz-installer|--gameDir(?:\s|=)");
        }

        /// <summary>
        /// Names are checked in order, and the first name with any blocking process throws, listing
        /// those process ids.
        /// </summary>
        public static void EnsureClosed()
        {
            foreach (string name in new[] { "prismlauncher", "java", "javaw" })
            {
                List<int> active = new List<int>();
                foreach (Process process in Process.GetProcessesByName(name)) using (process)
                {
                    string commandLine = null;
                    if (name != "prismlauncher")
                    {
                        // The command line comes from WMI's Win32_Process. If the query fails
                        // while the process still runs, or access is denied, the command line
                        // stays null and the process blocks.
                        try { using (ManagementObject item = new ManagementObject("Win32_Process.Handle='" + process.Id + "'")) commandLine = Convert.ToString(item["CommandLine"]); }
                        catch (ManagementException) { if (process.HasExited) continue; }
                        catch (UnauthorizedAccessException) { }
                    }
                    if (BlocksUpdate(name, commandLine)) active.Add(process.Id);
                }
                if (active.Count > 0) throw new IOException(name == "prismlauncher" ? "Prism ist noch geöffnet. Schließe Prism und klicke dann auf „Erneut versuchen“." : "Minecraft oder sein Update-Helfer läuft noch. Schließe das Spiel und warte kurz. Danach klicke auf „Erneut versuchen“. Für den Packbetreiber: " + name + " / " + string.Join(", ", active.Select(id => id.ToString()).ToArray()));
            }
        }

        public void Apply(Instance candidate, Action ensureClosed, Action<int> afterWrite = null, Action<string> progress = null)
        {
            if (progress != null) progress("Prüfe deine Instanz …");
            ensureClosed();
            Instance instance = Inspect(candidate.Root);
            string lockPath = Path.Combine(instance.Game, "bue-loader-update.lock");
            NoLinks(lockPath);
            // The exclusive lock makes a second Apply on the same instance fail while this one
            // runs. The lock file is left in place afterwards.
            using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Dictionary<string, object> profile = Profile(instance);
                string profilePath = Path.Combine(instance.Root, "mmc-pack.json");
                Dictionary<string, byte[]> writes = new Dictionary<string, byte[]> {
                    { Path.Combine(instance.Game, "update-pack.ps1"), Convert.FromBase64String(Get("update-pack.ps1")) },
                    { Path.Combine(instance.Game, "update-prism.ps1"), Convert.FromBase64String(Get("update-prism.ps1")) },
                    { profilePath, new Version(instance.NeoForge) < new Version(Get("neoforge")) ? Encoding.UTF8.GetBytes(Json.Serialize(profile)) : File.ReadAllBytes(profilePath) } };
                foreach (string candidatePath in writes.Keys) NoLinks(candidatePath);
                // An existing script with a higher revision than the payload's is kept; for
                // example, an installed 5 against a payload 4 is skipped.
                writes = writes.Where(item => !item.Key.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) || !File.Exists(item.Key) || HelperRevision(File.ReadAllBytes(item.Key)) <= HelperRevision(item.Value)).ToDictionary(item => item.Key, item => item.Value);
                // Files already identical are dropped; if nothing remains, the method returns
                // without creating a backup.
                writes = writes.Where(item => !File.Exists(item.Key) || !File.ReadAllBytes(item.Key).SequenceEqual(item.Value)).ToDictionary(item => item.Key, item => item.Value);
                if (writes.Count == 0)
                {
                    if (progress != null) progress("Dein Update-Helfer ist bereits eingerichtet.");
                    return;
                }
                string backupRoot = Path.Combine(instance.Root, "buildup-update-backups");
                NoLinks(backupRoot);
                // Each run backs up into a new GUID-named folder, and these folders are kept after
                // success.
                string backup = Path.Combine(backupRoot, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(backup);
                if (progress != null) progress("Sichere die bisherigen Dateien …");
                // A null original marks a file that did not exist, which rollback deletes.
                Dictionary<string, byte[]> originals = writes.Keys.ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);
                // Backups are named by file name only; the three targets have distinct names.
                foreach (var item in originals) if (item.Value != null) File.WriteAllBytes(Path.Combine(backup, Path.GetFileName(item.Key)), item.Value);
                List<string> written = new List<string>();
                try
                {
                    if (progress != null) progress("Richte BuildUp ein …");
                    foreach (var item in writes)
                    {
                        ensureClosed();
                        // The path is recorded before writing, so a file whose write fails partway
                        // is also restored.
                        written.Add(item.Key);
                        WriteAtomic(item.Key, item.Value);
                        if (afterWrite != null) afterWrite(written.Count);
                    }
                    if (progress != null) progress("Prüfe die geschriebenen Dateien …");
                    foreach (var item in writes) if (!File.ReadAllBytes(item.Key).SequenceEqual(item.Value)) throw new IOException("Eine Datei stimmt nach dem Schreiben nicht mit dem Update überein.");
                }
                catch (Exception error)
                {
                    List<Exception> restoreErrors = new List<Exception>();
                    // Restoring runs in reverse write order and continues past failures. If any
                    // restore fails, the message gives the backup folder instead.
                    foreach (string item in written.AsEnumerable().Reverse().ToArray()) try
                    {
                        if (originals[item] == null) File.Delete(item); else WriteAtomic(item, originals[item]);
                    }
                    catch (Exception restoreError) { restoreErrors.Add(restoreError); }
                    if (restoreErrors.Count > 0) throw new IOException("Das Update konnte nicht vollständig zurückgesetzt werden. Bitte starte BuildUp noch nicht und gib diesen Sicherungsordner an den Packbetreiber weiter: " + backup, error);
                    throw new IOException("Das Update wurde abgebrochen und zurückgesetzt. " + error.Message, error);
                }
            }
        }

        /// <summary>
        /// The temporary file sits in the target's directory and is then swapped in via
        /// File.Replace or File.Move. The finally block removes it if the swap never happened.
        /// </summary>
        private static void WriteAtomic(string path, byte[] bytes)
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, bytes);
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
