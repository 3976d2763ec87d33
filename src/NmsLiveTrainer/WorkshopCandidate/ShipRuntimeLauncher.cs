using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;

namespace NmsLiveTrainer.WorkshopCandidate
{
    /// <summary>
    /// Makes the resident runtime available for the one supported game process. The runtime is a
    /// host inside the game: its launcher is started with the game's pid and the endpoint path, and
    /// the runtime is ready once the endpoint file names that game process. Travel and the workshop
    /// share one launcher.
    /// </summary>
    public sealed class ShipRuntimeLauncher
    {
        private const int StartTimeoutMilliseconds = 30000;
        private const int PollMilliseconds = 250;

        private readonly string python;
        private readonly string script;
        private readonly string endpointPath;
        private readonly IShipRuntimeEnvironment environment = new ShipRuntimeEnvironment();

        public ShipRuntimeLauncher(string appDirectory)
        {
            if (appDirectory == null) throw new ArgumentNullException("appDirectory");
            string runtime = Path.Combine(Path.GetFullPath(appDirectory), "ship-runtime");
            python = Path.Combine(runtime, "python", "python.exe");
            script = Path.Combine(runtime, "shipbridge_runtime.py");
            endpointPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calrafenSky", "shipbridge-endpoint.json");
        }

        /// <summary>
        /// The game process the runtime was confirmed for; null until EnsureAvailable succeeds.
        /// </summary>
        public WorkshopGameProcess Game { get; internal set; }

        public void EnsureAvailable()
        {
            Game = null;
            if (!File.Exists(python) || !File.Exists(script))
                throw new InvalidOperationException("The ship runtime is unavailable: it is not installed next to the trainer.");
            WorkshopGameProcess game = environment.FindGame();
            if (!EndpointNames(game))
            {
                ProcessStartInfo start = new ProcessStartInfo(python, "-B \"" + script + "\" --pid " + game.Pid.ToString(CultureInfo.InvariantCulture) + " --endpoint \"" + endpointPath + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(script)
                };
                if (!environment.StartHost(start)) throw new InvalidOperationException("The ship runtime could not be started.");
                DateTime deadline = environment.UtcNow.AddMilliseconds(StartTimeoutMilliseconds);
                while (!EndpointNames(game))
                {
                    if (environment.HostHasExited) throw new InvalidOperationException("The ship runtime stopped before it was ready.");
                    if (environment.UtcNow >= deadline) throw new InvalidOperationException("The ship runtime did not become ready in time.");
                    environment.Wait(PollMilliseconds);
                }
            }
            Game = game;
        }

        /// <summary>
        /// A missing, partly written or stale endpoint file does not name the game yet.
        /// </summary>
        private bool EndpointNames(WorkshopGameProcess game)
        {
            if (!File.Exists(endpointPath)) return false;
            try
            {
                ValidateProcess(ReadPrivateJsonFile(endpointPath, 8192), game);
                return true;
            }
            catch (Exception error) when (error is InvalidDataException || error is IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// The endpoint must name the game process (pid and a creation time within 2 ms of its
        /// start), the game's executable hash and the release the caller pins.
        /// </summary>
        public static void ValidateEndpoint(Dictionary<string, object> endpoint, WorkshopGameProcess game, string manifestHash)
        {
            if (endpoint == null || game == null) throw new InvalidDataException("The ship runtime endpoint is missing.");
            ValidateProcess(endpoint, game);
            if (ReadRequiredString(endpoint, "exeSha256") != game.Sha256 || ReadRequiredString(endpoint, "releaseManifestSha256") != manifestHash)
                throw new InvalidDataException("The ship runtime endpoint belongs to another game build or release.");
        }

        private static void ValidateProcess(Dictionary<string, object> endpoint, WorkshopGameProcess game)
        {
            if (ReadRequiredInt(endpoint, "pid") != game.Pid ||
                Math.Abs(TravelResponseParser.GetCreationTime(endpoint) - GetProcessStartUnixSeconds(game)) > .002)
                throw new InvalidDataException("The ship runtime endpoint belongs to another game process.");
        }

        /// <summary>
        /// A bounded JSON object from a file that is not a link, read as strict UTF-8.
        /// </summary>
        public static Dictionary<string, object> ReadPrivateJsonFile(string path, int maxBytes)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked private files are not allowed.");
            byte[] bytes;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > maxBytes) throw new InvalidDataException("A private runtime file exceeds its size limit.");
                bytes = new byte[stream.Length];
                int read = 0, count;
                while (read < bytes.Length && (count = stream.Read(bytes, read, bytes.Length - read)) > 0) read += count;
                if (read != bytes.Length) throw new InvalidDataException("A private runtime file changed while it was read.");
            }
            Dictionary<string, object> value;
            try
            {
                value = new JavaScriptSerializer { MaxJsonLength = maxBytes, RecursionLimit = 16 }
                    .DeserializeObject(new UTF8Encoding(false, true).GetString(bytes)) as Dictionary<string, object>;
            }
            catch (ArgumentException error)
            {
                throw new InvalidDataException("A private runtime file is not valid JSON.", error);
            }
            if (value == null) throw new InvalidDataException("A private runtime file must hold a JSON object.");
            return value;
        }

        public static int ReadRequiredInt(Dictionary<string, object> value, string key)
        {
            object item;
            if (!value.TryGetValue(key, out item) || !(item is int)) throw new InvalidDataException("Missing or invalid runtime value: " + key);
            return (int)item;
        }

        public static string ReadRequiredString(Dictionary<string, object> value, string key)
        {
            object item;
            if (!value.TryGetValue(key, out item) || !(item is string)) throw new InvalidDataException("Missing or invalid runtime value: " + key);
            return (string)item;
        }

        /// <summary>
        /// Exactly length lowercase hexadecimal digits, the form of request ids, tokens and hashes.
        /// </summary>
        public static bool IsLowerHexOfLength(string value, int length)
        {
            if (value == null || value.Length != length) return false;
            foreach (char c in value)
                if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
            return true;
        }

        /// <summary>
        /// Lowercase hex without separators.
        /// </summary>
        public static string ComputeFileSha256(string path)
        {
            // Shared access lets the hash be taken while the game has the file open.
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", String.Empty).ToLowerInvariant();
        }

        public static double GetProcessStartUnixSeconds(WorkshopGameProcess game)
        {
            return (game.StartedTicks - 621355968000000000L) / 1e7;
        }
    }
}
