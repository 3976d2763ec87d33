/*
 * Plays an embedded opening sound when the main window is first shown and a closing sound after
 * cleanup, each at most once. Each sound is played only when the user preference allows it and the
 * wave passes a strict format and length check. The preference is a small JSON file read once at
 * startup and rewritten through a temporary file. Playback runs on a background thread; for the
 * closing sound, the caller waits briefly so the sound can play before exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PrefabPlacement {
    internal sealed class BrandAudioScheduler : NmsLiveTrainer.IBrandAudioScheduler {
        /// <summary>
        /// Playback errors are swallowed on the worker, so a bad wave or a missing audio device
        /// never reaches the caller.
        /// </summary>
        public void Schedule(byte[] pcmWave, int postCloseWaitMilliseconds) {
            Thread worker = new Thread(new ThreadStart(delegate () {
                try {
                    using (MemoryStream stream = new MemoryStream(pcmWave, false))
                    using (SoundPlayer player = new SoundPlayer(stream)) {
                        player.LoadTimeout = 250;
                        player.Load();
                        player.PlaySync();
                    }
                }
                catch {
                }
            }));
            // A background thread does not keep the process alive, which is why closing waits with
            // the Join below.
            worker.IsBackground = true;
            worker.Name = "calrafen Sky branding audio";
            worker.Start();
            // A wait of zero or less returns at once; otherwise the caller blocks for at most 850
            // ms, even when more is requested.
            if (postCloseWaitMilliseconds > 0) {
                worker.Join(Math.Min(850, postCloseWaitMilliseconds));
            }
        }
    }
}
namespace NmsLiveTrainer {
    public sealed class BrandAudioPreferences : IBrandAudioPreferences {
        private readonly string path;

        public BrandAudioPreferences(string directory) {
            path = Path.Combine(Path.GetFullPath(directory), "app-audio-settings.json");
        }

        /// <summary>
        /// A missing file means sounds are on. An oversized file, a reparse point or unreadable
        /// content throws instead of returning a value.
        /// </summary>
        public bool LoadEnabled() {
            if (!File.Exists(path)) {
                return true;
            }

            // Reparse points such as links, and files over 4096 bytes, are refused before any
            // content is read.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 4096L) {
                throw new InvalidDataException("App sound preferences must be an ordinary small file.");
            }

            PreferencesDocument record = new JavaScriptSerializer().Deserialize<PreferencesDocument>(File.ReadAllText(path, Encoding.UTF8));
            if (record == null || record.SchemaVersion != 1) {
                throw new InvalidDataException("App sound preferences are invalid.");
            }

            return record.Enabled;
        }

        /// <summary>
        /// Writes to a uniquely named temporary file in the same directory, flushes it, then swaps
        /// it into place. This avoids a half-written preferences file at the final path.
        /// </summary>
        public void SaveEnabled(bool enabled) {
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 ||
                (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)) {
                throw new IOException("App sound preferences require an ordinary app directory.");
            }

            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new PreferencesDocument { Enabled = enabled }));
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) also flushes the operating system buffers to disk before the
                    // swap.
                    stream.Flush(true);
                }

                if (File.Exists(path)) {
                    // File.Replace needs an existing target, so the first save moves the temporary
                    // file into place instead.
                    File.Replace(temporary, path, null);
                }
                else {
                    File.Move(temporary, path);
                }
            }
            finally {
                // Removes a temporary file left behind by a failed write; errors during this
                // cleanup are ignored so the original failure is the one that surfaces.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }

        private sealed class PreferencesDocument {
            public int SchemaVersion { get; set; }
            public bool Enabled { get; set; }

            /// <summary>
            /// Serializing a new document writes schema version 1; the constructor sets the default
            /// values.
            /// </summary>
            public PreferencesDocument() {
                SchemaVersion = 1;
                Enabled = true;
            }
        }
    }

    /// <summary>
    /// Remembers whether the opening sound was attempted and whether closing happened, so that each
    /// sound is attempted at most once and never after close.
    /// </summary>
    public sealed class BrandingAudio {
        private readonly IBrandAudioScheduler scheduler;
        private readonly Func<string, byte[]> resource;
        private readonly IBrandAudioPreferences preferences;
        private bool shown;
        private bool closeCommitted;

        public bool Enabled { get; private set; }
        public string PreferenceStatus { get; private set; }

        /// <summary>
        /// If the preference cannot be read, sounds are muted for this session instead of the
        /// constructor failing.
        /// </summary>
        public BrandingAudio(IBrandAudioScheduler scheduler, Func<string, byte[]> resource, IBrandAudioPreferences preferences) {
            if (scheduler == null || resource == null || preferences == null) {
                throw new ArgumentNullException("audio dependencies");
            }

            this.scheduler = scheduler;
            this.resource = resource;
            this.preferences = preferences;
            try {
                Enabled = preferences.LoadEnabled();
                PreferenceStatus = "Opening and closing app sounds.";
            }
            catch {
                Enabled = false;
                PreferenceStatus = "App sound preference could not be read; sounds are muted for this session.";
            }
        }

        internal static BrandingAudio Create(string directory) {
            return new BrandingAudio(new PrefabPlacement.BrandAudioScheduler(), delegate(string name) { return ReadResource(name); }, new BrandAudioPreferences(directory));
        }

        /// <summary>
        /// The new choice takes effect at once even when saving fails; the return value and status
        /// text report whether it was saved.
        /// </summary>
        public bool SetEnabled(bool enabled) {
            Enabled = enabled;
            try {
                preferences.SaveEnabled(enabled);
                PreferenceStatus = "Opening and closing app sounds.";
                return true;
            }
            catch {
                PreferenceStatus = "App sound preference could not be saved; the current choice still applies this session.";
                return false;
            }
        }

        public void MainWindowShown() {
            if (shown || closeCommitted) {
                return;
            }

            shown = true;
            if (Enabled) {
                Play("NmsLiveTrainer.BrandAudio.Open.wav", false);
            }
        }

        /// <summary>
        /// The closing sound needs the opening step to have run while sounds were enabled, and
        /// sounds must still be enabled now.
        /// </summary>
        public void MainWindowClosedAfterCleanup() {
            if (closeCommitted) {
                return;
            }

            closeCommitted = true;
            if (!shown || !Enabled) {
                return;
            }

            Play("NmsLiveTrainer.BrandAudio.Close.wav", true);
        }

        /// <summary>
        /// The opening wave may last up to 1.5 s and the closing wave up to 0.7 s. The closing wait
        /// is the duration plus 150 ms, capped at 850 ms; a 0.5 s wave gives 650 ms. The worker
        /// gets its own copy of the bytes, and any error skips the sound silently.
        /// </summary>
        private void Play(string resourceName, bool closing) {
            try {
                byte[] wave = resource(resourceName);
                double duration;
                if (!TryReadWaveDuration(wave, closing ? 0.7 : 1.5, out duration)) {
                    return;
                }

                scheduler.Schedule((byte[])wave.Clone(), closing ? Math.Min(850, (int)Math.Ceiling(duration * 1000) + 150) : 0);
            }
            catch {
            }
        }

        /// <summary>
        /// Accepts only a RIFF/WAVE file of 44 to 524288 bytes whose size field equals the length
        /// minus 8. It walks the chunks looking for exactly one "fmt " chunk and exactly one
        /// non-empty "data" chunk, and rejects any chunk that runs past the end.
        /// </summary>
        internal static bool TryReadWaveDuration(byte[] wave, double maximumSeconds, out double duration) {
            duration = 0;
            if (wave == null || wave.Length < 44 || wave.Length > 524288 ||
                Encoding.ASCII.GetString(wave, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wave, 8, 4) != "WAVE" ||
                BitConverter.ToUInt32(wave, 4) != wave.Length - 8) {
                return false;
            }

            bool hasFormat = false;
            bool hasData = false;
            int dataLength = 0;
            int offset = 12;
            while (offset < wave.Length) {
                if (offset > wave.Length - 8) {
                    return false;
                }

                uint chunkLength = BitConverter.ToUInt32(wave, offset + 4);
                // The end is computed as a long, so a huge chunk length cannot overflow and slip
                // past the bounds check.
                long chunkEnd = offset + 8L + chunkLength;
                if (chunkEnd > wave.Length) {
                    return false;
                }

                string identifier = Encoding.ASCII.GetString(wave, offset, 4);
                if (identifier == "fmt ") {
                    // The format must be PCM (1), 2 channels, 44100 Hz, 176400 bytes per second,
                    // 4-byte blocks and 16 bits per sample; any other layout rejects the wave.
                    if (hasFormat || chunkLength < 16 || chunkLength > 64 ||
                        BitConverter.ToUInt16(wave, offset + 8) != 1 || BitConverter.ToUInt16(wave, offset + 10) != 2 ||
                        BitConverter.ToUInt32(wave, offset + 12) != 44100 || BitConverter.ToUInt32(wave, offset + 16) != 176400 ||
                        BitConverter.ToUInt16(wave, offset + 20) != 4 || BitConverter.ToUInt16(wave, offset + 22) != 16) {
                        return false;
                    }
                    hasFormat = true;
                }
                else if (identifier == "data") {
                    // The data length must be a whole number of 4-byte stereo frames.
                    if (hasData || chunkLength == 0 || chunkLength % 4 != 0) {
                        return false;
                    }
                    hasData = true;
                    dataLength = (int)chunkLength;
                }

                // RIFF chunks with an odd length are followed by one pad byte, which must also fit
                // inside the array.
                long paddedEnd = chunkEnd + (chunkLength & 1);
                if (paddedEnd > wave.Length) {
                    return false;
                }
                offset = (int)paddedEnd;
            }

            if (!hasFormat || !hasData) {
                return false;
            }

            // At 176400 bytes per second, 88200 data bytes give 0.5 s. That passes the 0.7 s
            // closing limit; 176400 bytes (1 s) would fail it.
            duration = dataLength / 176400.0;
            return duration > 0 && duration <= maximumSeconds;
        }

        /// <summary>
        /// Returns null for a missing resource or one over 512 KiB; a null wave then fails the
        /// duration check, so nothing plays.
        /// </summary>
        private static byte[] ReadResource(string name) {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (stream == null || stream.Length > 524288L) {
                    return null;
                }
                using (MemoryStream memory = new MemoryStream()) {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }
}
