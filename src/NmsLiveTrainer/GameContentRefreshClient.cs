/*
 * Runs an external Python scanner over the installed game's metadata and replaces the stored
 * catalogue only when the scanner's result checks out. RefreshAsync allows one scan at a time. It
 * writes a request file into a fresh per-job folder, launches the scanner with output capture, a
 * deadline and cancellation, and hands the captured reply to ParseAndPublish. ParseAndPublish ties
 * the reply to its request id, cross-checks the reply's summary against the catalogue file the
 * scanner wrote, and then swaps that file into place. Every folder it touches is first checked for
 * reparse points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NmsLiveTrainer
{
    public sealed class GameContentRefreshClient : IGameContentRefreshService
    {
        /// <summary>
        /// Cap in characters for each of the scanner's stdout and stderr, and the JSON length limit
        /// for the reply.
        /// </summary>
        private const int MaximumReply = 64 * 1024;
        /// <summary>
        /// Cap in bytes (32 MiB) on the scanner's catalogue file, also used as the JSON length
        /// limit when it is parsed.
        /// </summary>
        private const int MaximumCatalogue = 32 * 1024 * 1024;
        private readonly string module;
        private readonly string python;
        private readonly string worker;
        private readonly Func<string> verifiedGameExecutable;
        private readonly Action requireMember;
        private readonly Action verifyRuntime;
        /// <summary>
        /// 0 when idle and 1 while a scan runs; it is set and cleared only through Interlocked
        /// calls in RefreshAsync.
        /// </summary>
        private int busy;

        /// <summary>
        /// Fixed location of the published catalogue inside the module folder; ParseAndPublish
        /// replaces or creates it.
        /// </summary>
        public string CurrentCataloguePath
        {
            get { return Path.Combine(module, "current-catalogue.json"); }
        }

        internal GameContentRefreshClient(string toolsRoot, string moduleRoot,
            Func<string> resolveVerifiedExecutable, Action requireProtectedMember,
            Action verifyToolRuntime)
        {
            // Only the module root is made absolute here; the tool paths keep whatever form
            // toolsRoot had.
            module = Path.GetFullPath(moduleRoot);
            python = Path.Combine(toolsRoot, "python", "python.exe");
            worker = Path.Combine(toolsRoot, "game-content", "refresh_catalogue.py");
            verifiedGameExecutable = resolveVerifiedExecutable;
            requireMember = requireProtectedMember;
            verifyRuntime = verifyToolRuntime;
        }

        public async Task<GameContentCatalogue> RefreshAsync(CancellationToken cancellation)
        {
            // CompareExchange returns the old value, so a second caller sees 1 and throws. It
            // throws before the try block, so it never clears the flag that the running scan
            // holds.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            {
                throw new InvalidOperationException("A game-content scan is already running.");
            }
            try
            {
                cancellation.ThrowIfCancellationRequested();
                // Checks run in this order: member requirement, game executable, tool runtime,
                // then the presence of the tool files.
                requireMember();
                string game = verifiedGameExecutable();
                // The executable path goes to the scanner inside the request, so a relative or
                // empty path is refused.
                if (string.IsNullOrEmpty(game) || !Path.IsPathRooted(game))
                {
                    throw new InvalidOperationException("The verified game executable is unavailable.");
                }
                verifyRuntime();
                if (!File.Exists(python) || !File.Exists(worker))
                {
                    throw new InvalidOperationException("The game-content scanning tools are missing. The stored catalogue is unchanged.");
                }
                // The module folder is checked before anything is created under it, and each new
                // level is checked again right after it is created.
                RequireNoReparse(module);
                string jobsRoot = Path.Combine(module, "jobs");
                Directory.CreateDirectory(jobsRoot);
                RequireNoReparse(jobsRoot);

                // The 32-hex-digit id names the job folder and the replacement file, and it must
                // come back unchanged in the scanner's reply.
                string id = Guid.NewGuid().ToString("N");
                string job = Path.Combine(jobsRoot, id);
                Directory.CreateDirectory(job);
                RequireNoReparse(job);
                string requestPath = Path.Combine(job, "request.json");
                var serializer = Serializer(MaximumReply);
                string request = serializer.Serialize(new Dictionary<string, object> {
                    { "schemaVersion", 1 },
                    { "requestId", id },
                    { "gameExecutable", game }
                });
                // CreateNew fails if the file already exists, and Flush(true) pushes the bytes to
                // disk before the scanner reads them.
                using (FileStream file = new FileStream(requestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Utf8.GetBytes(request);
                    file.Write(bytes, 0, bytes.Length);
                    file.Flush(true);
                }

                Task<string> readReply;
                Task<string> readErrors;
                Task deadline;
                Task cancelled;
                string reply;
                int exitCode;
                using (Process process = new Process())
                {
                    // Turns the Exited event into an awaitable task that carries the exit code.
                    var exited = new TaskCompletionSource<int>();
                    process.StartInfo = new ProcessStartInfo {
                        FileName = python,
                        Arguments = "-I -S -B " + Quote(worker) +
                            " --request " + Quote(requestPath) + " --state " + Quote(module),
                        WorkingDirectory = job,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Utf8,
                        StandardErrorEncoding = Utf8
                    };
                    process.StartInfo.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
                    process.StartInfo.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
                    // Must be set before Start, or Exited is never raised and the exited task
                    // never completes.
                    process.EnableRaisingEvents = true;
                    process.Exited += delegate {
                        // Reading ExitCode can throw InvalidOperationException, and then -1 stands
                        // in for the code.
                        try { exited.TrySetResult(process.ExitCode); }
                        catch (InvalidOperationException) { exited.TrySetResult(-1); }
                    };
                    cancellation.ThrowIfCancellationRequested();
                    if (!process.Start())
                    {
                        throw new IOException("The game-content scanner could not start.");
                    }
                    // Lowering the priority is best effort, because the process may already have
                    // exited or refuse the change.
                    try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { }
                    using (cancellation.Register(delegate { Kill(process); }))
                    {
                        // Both pipes are drained at once, so a full stderr buffer cannot stall the
                        // child while stdout is read. An overrun on either pipe kills the process.
                        readReply = ReadBoundedAsync(process.StandardOutput, MaximumReply, delegate { Kill(process); });
                        readErrors = ReadBoundedAsync(process.StandardError, MaximumReply, delegate { Kill(process); });
                        // 3 × 60 × 1000 ms gives a three-minute limit for the whole scan.
                        deadline = Task.Delay(3 * 60 * 1000);
                        // Never finishes on its own; it completes as cancelled when the token
                        // fires, so it can take part in WhenAny.
                        cancelled = Task.Delay(Timeout.Infinite, cancellation);
                        Task first = await Task.WhenAny(exited.Task, deadline, cancelled).ConfigureAwait(false);
                        // On a timeout or a cancellation, the scanner is killed and gets up to 5 s
                        // to exit. A cancellation surfaces as OperationCanceledException and a
                        // timeout as IOException.
                        if (first != exited.Task)
                        {
                            Kill(process);
                            await Task.WhenAny(exited.Task, Task.Delay(5000)).ConfigureAwait(false);
                            cancellation.ThrowIfCancellationRequested();
                            throw new IOException("The metadata scan timed out. The previous catalogue is unchanged.");
                        }
                        cancellation.ThrowIfCancellationRequested();
                        try
                        {
                            // The readers finish once the exited process closes its pipes.
                            reply = await readReply.ConfigureAwait(false);
                            await readErrors.ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            // A pipe failure, an overrun (InvalidDataException) or invalid UTF-8
                            // (DecoderFallbackException from the strict encoder) becomes one
                            // IOException; any other exception passes through unchanged.
                            if (!(exception is IOException || exception is InvalidDataException || exception is DecoderFallbackException))
                            {
                                throw;
                            }
                            throw new IOException("The scanner response was invalid. The previous catalogue is unchanged.");
                        }
                        cancellation.ThrowIfCancellationRequested();
                        // Safe to read synchronously, because the exited task has already won the
                        // WhenAny above.
                        exitCode = exited.Task.Result;

                        // Parsing and file I/O run on the thread pool; if the token is already
                        // cancelled, the work never starts.
                        return await Task.Run(delegate {
                            return ParseAndPublish(reply, id, job, exitCode, cancellation);
                        }, cancellation).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Runs only for a caller that acquired the flag, so the next scan can start.
                Interlocked.Exchange(ref busy, 0);
            }
        }

        private GameContentCatalogue ParseAndPublish(
            string reply, string id, string job, int exitCode, CancellationToken cancellation)
        {
            IDictionary<string, object> value;
            try
            {
                // Parse failures surface as ArgumentException; a valid JSON value that is not an
                // object yields null and is rejected below.
                value = Serializer(MaximumReply).DeserializeObject(reply) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
                throw new InvalidDataException("The scanner returned an unreadable result. The previous catalogue is unchanged.");
            }
            // Number and Text throw for missing or wrongly typed keys, so a reply from another
            // request or schema fails here.
            if (value == null || Number(value, "schemaVersion") != 1 || Text(value, "requestId") != id)
            {
                throw new InvalidDataException("The metadata scan result does not belong to this request.");
            }
            object ok;
            if (!value.TryGetValue("ok", out ok) || !(ok is bool))
            {
                throw new InvalidDataException("The metadata scan has no valid completion state.");
            }
            // A reported failure is checked before the exit code, so the scanner's own message
            // wins even when it also exited nonzero. Messages that are empty or longer than 1000
            // characters are replaced with a fixed text.
            if (!(bool)ok)
            {
                object message;
                string reason = value.TryGetValue("message", out message) ? message as string : null;
                if (string.IsNullOrEmpty(reason) || reason.Length > 1000)
                {
                    reason = "The installed metadata could not be read with the current tools.";
                }
                throw new IOException(reason + " The previous catalogue is unchanged.");
            }
            // A reply that says ok still fails if the process exit code was not 0.
            if (exitCode != 0)
            {
                throw new IOException("The scanner did not complete successfully. The previous catalogue is unchanged.");
            }

            string catalogue = Path.GetFullPath(Path.Combine(job, "catalogue.json"));
            // The reported path must resolve, ignoring case, to exactly catalogue.json inside this
            // job's folder.
            if (!string.Equals(catalogue, Path.GetFullPath(Text(value, "cataloguePath")), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The metadata snapshot is outside its scan folder.");
            }
            RequireNoReparse(catalogue);
            byte[] bytes;
            using (FileStream file = new FileStream(catalogue, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // At least 2 bytes and at most 32 MiB, so the cast to int below cannot overflow.
                if (file.Length < 2 || file.Length > MaximumCatalogue)
                {
                    throw new InvalidDataException("The metadata snapshot exceeds its size limit.");
                }
                bytes = new byte[(int)file.Length];
                int offset = 0;
                // Read may return fewer bytes than asked for, so the loop runs until the buffer is
                // full; an early end of the file throws.
                while (offset < bytes.Length)
                {
                    int read = file.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) { throw new EndOfStreamException(); }
                    offset += read;
                }
            }

            // The strict encoder throws on invalid UTF-8 instead of substituting characters.
            string text = Utf8.GetString(bytes);
            var cataloguePayload = Serializer(MaximumCatalogue).DeserializeObject(text) as Dictionary<string, object>;
            object raw;
            if (cataloguePayload == null || !cataloguePayload.TryGetValue("entries", out raw) || !(raw is object[]))
            {
                throw new InvalidDataException("The metadata snapshot is missing its entries.");
            }
            object[] entries = (object[])raw;
            // There must be between 1 and MaximumEntries entries, and the count must equal the
            // reply's entryCount.
            if (entries.Length < 1 || entries.Length > GameContentCatalogue.MaximumEntries || Number(value, "entryCount") != entries.Length)
            {
                throw new InvalidDataException("The metadata snapshot count is inconsistent.");
            }
            int actualNew = 0;
            // Every entry must be an object with a boolean isNew, and the true values are counted
            // to check newEntryCount.
            foreach (object item in entries)
            {
                var entry = item as Dictionary<string, object>;
                object isNew;
                if (entry == null || !entry.TryGetValue("isNew", out isNew) || !(isNew is bool))
                {
                    throw new InvalidDataException("A metadata entry has no valid baseline comparison.");
                }
                if ((bool)isNew) { actualNew++; }
            }
            if (actualNew != Number(value, "newEntryCount") ||
                Text(value, "installedBuildId") != Text(cataloguePayload, "installedBuildId"))
            {
                throw new InvalidDataException("The metadata scan summary does not match its snapshot.");
            }
            // Parsing happens before anything is written, so a rejected snapshot leaves the stored
            // catalogue untouched.
            GameContentCatalogue published = GameContentCatalogue.Parse(text);
            cancellation.ThrowIfCancellationRequested();
            RequireNoReparse(module);
            // The staging file sits in the same folder as the target, and CreateNew with the
            // unique id avoids reusing an old file.
            string replacement = Path.Combine(module, "catalogue-" + id + ".new");
            using (FileStream file = new FileStream(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The exact bytes the scanner wrote are published, not a re-serialized form.
                file.Write(bytes, 0, bytes.Length);
                file.Flush(true);
            }
            cancellation.ThrowIfCancellationRequested();
            RequireNoReparse(CurrentCataloguePath);
            if (File.Exists(CurrentCataloguePath))
            {
                // A null backup name means the old catalogue is not kept; File.Move covers the
                // first publish, when no catalogue exists yet.
                File.Replace(replacement, CurrentCataloguePath, null);
            }
            else
            {
                File.Move(replacement, CurrentCataloguePath);
            }
            return published;
        }

        private static int Number(IDictionary<string, object> value, string key)
        {
            object raw;
            // Any value that the serializer did not produce as an int, such as a string or a
            // fraction, is rejected.
            if (!value.TryGetValue(key, out raw) || !(raw is int)) { throw new InvalidDataException("Invalid scan number."); }
            return (int)raw;
        }

        private static string Text(IDictionary<string, object> value, string key)
        {
            object raw;
            if (!value.TryGetValue(key, out raw) || !(raw is string)) { throw new InvalidDataException("Invalid scan field."); }
            return (string)raw;
        }

        private static JavaScriptSerializer Serializer(int limit)
        {
            // MaxJsonLength counts characters of the input, and RecursionLimit 40 caps nesting
            // depth.
            return new JavaScriptSerializer { MaxJsonLength = limit, RecursionLimit = 40 };
        }

        private static void RequireNoReparse(string path)
        {
            // Walks from the full path up to the root, for example C:\m\jobs\x, then C:\m\jobs,
            // C:\m and C:\. GetDirectoryName of the root ends the loop, and parts that do not
            // exist are skipped.
            for (string item = Path.GetFullPath(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                if ((File.Exists(item) || Directory.Exists(item)) &&
                    (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("A metadata scan folder is a redirected filesystem location.");
                }
            }
        }

        private static async Task<string> ReadBoundedAsync(StreamReader stream, int maximum, Action overrun)
        {
            StringBuilder output = new StringBuilder();
            char[] buffer = new char[2048];
            while (true)
            {
                int read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (read == 0) { return output.ToString(); }
                // Written as a subtraction to avoid overflowing Length + read. With a maximum of
                // 65536, 64000 buffered chars and a read of 2048: 64000 > 63488, so this is an
                // overrun. Exactly maximum characters are still allowed.
                if (output.Length > maximum - read)
                {
                    overrun();
                    throw new InvalidDataException("Scanner output exceeded its limit.");
                }
                output.Append(buffer, 0, read);
            }
        }

        private static void Kill(Process process)
        {
            // HasExited and Kill can throw when the process never started, has already exited or
            // denies access; killing is best effort.
            try { if (!process.HasExited) { process.Kill(); } }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }

        private static string Quote(string value)
        {
            // Line breaks and NUL characters cannot be carried in one command-line argument, so
            // they are refused.
            if (value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            {
                throw new ArgumentException("Invalid scan argument.");
            }
            StringBuilder output = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char character in value)
            {
                // Backslashes are counted and written only once the next character is known,
                // because they need doubling only before a quote or at the end.
                if (character == '\\')
                {
                    backslashes++;
                }
                else if (character == '"')
                {
                    // Before a quote, n backslashes become 2n+1, for example a\"b becomes a\\\"b,
                    // so the quote stays literal.
                    output.Append('\\', backslashes * 2 + 1).Append(character);
                    backslashes = 0;
                }
                else
                {
                    output.Append('\\', backslashes).Append(character);
                    backslashes = 0;
                }
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            return output.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Writes no byte-order mark and throws on invalid bytes; it is shared by the request file,
        /// the child's pipes and the catalogue decoding.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    }
}
