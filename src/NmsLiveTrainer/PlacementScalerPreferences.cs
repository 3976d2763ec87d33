/*
 * Keeps a small versioned record of user intent (a placement scale and an optional shortcut) as
 * JSON in the application directory, and validates it on both load and save. It also hosts a
 * session that creates a pilot client on demand and routes every call through a proxy that stays
 * fixed for the whole session. The host builds a PlacementScalerController over that proxy and the
 * given store. If building the controller throws, the host substitutes a store that loads defaults
 * and refuses saves, and the proxy reports that reason as its status. Refresh creates the client
 * only when connected and allowed, while Detach and Dispose clear it and then refresh the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NmsLiveTrainer
{
    // Versioned, process-neutral user intent. Runtime evidence is intentionally
    // not part of this durable record.
    public sealed class PlacementScalerPreferences
    {
        public int SchemaVersion { get; set; }
        public decimal Scale { get; set; }
        /// <summary>
        /// JavaScriptSerializer leaves this property out of the JSON it writes.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool Armed { get; set; } // Session evidence/intention, never persisted.
        public string Hotkey { get; set; }
        /// <summary>
        /// These defaults (schema 1, scale 1×, no shortcut) are what a missing file or the blocked
        /// store yields.
        /// </summary>
        public PlacementScalerPreferences() { SchemaVersion = 1; Scale = 1m; Hotkey = string.Empty; }
        /// <summary>
        /// Save validates this copy, so normalizing the shortcut never changes the caller's
        /// instance.
        /// </summary>
        public PlacementScalerPreferences Copy()
        {
            return new PlacementScalerPreferences { SchemaVersion = SchemaVersion, Scale = Scale, Armed = Armed, Hotkey = Hotkey };
        }
        public static void ValidateScale(decimal value)
        {
            // The bounds are inclusive: 1 and 20 pass, while 0.5 or 20.01 throw.
            if (value < 1m || value > 20m) throw new ArgumentOutOfRangeException("scale", "Choose a placement scale from 1× to 20×.");
            // Repeats the bounds on the float form of the value.
            float f = (float)value;
            if (float.IsNaN(f) || float.IsInfinity(f) || f < 1f || f > 20f) throw new ArgumentOutOfRangeException("scale", "The selected scale must have a finite bounded float representation.");
        }
        /// <summary>
        /// Blank text means no shortcut. The text is split on '+', every part but the last must be
        /// a distinct modifier, and the result uses canonical spelling. For example, " ctrl + alt +
        /// p " becomes "Ctrl+Alt+P" and "shift+1" becomes "Shift+D1". Modifiers keep the order they
        /// were typed in, so "Alt+Ctrl+P" stays distinct from "Ctrl+Alt+P".
        /// </summary>
        public static string NormalizeHotkey(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Shortcut text longer than 64 characters, or containing control characters, is
            // rejected before any parsing.
            if (value.Length > 64 || value.Any(char.IsControl)) throw new ArgumentException("Invalid shortcut text.");
            string[] parts = value.Split('+');
            List<string> names = new List<string>();
            // The last part is excluded because it is the key, so a lone "F10" never enters this
            // loop.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string p = parts[i].Trim();
                string name = p.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ? "Ctrl" : p.Equals("Alt", StringComparison.OrdinalIgnoreCase) ? "Alt" : p.Equals("Shift", StringComparison.OrdinalIgnoreCase) ? "Shift" : p.Equals("Win", StringComparison.OrdinalIgnoreCase) ? "Win" : null;
                if (name == null || names.Contains(name)) throw new ArgumentException("Use Ctrl, Alt, Shift or Win once, followed by one key.");
                names.Add(name);
            }
            Keys key;
            // A typed number names a digit key ("1" is D1), never the Keys value with that number.
            string keyName = parts[parts.Length - 1].Trim();
            if (keyName.Length > 0 && keyName.All(char.IsDigit)) keyName = "D" + keyName;
            // Rejects undefined values, names that carry modifier bits (such as "Control"), None,
            // and the bare modifier keys. A trailing '+' leaves an empty key name, which fails to
            // parse.
            if (!Enum.TryParse(keyName, true, out key) || !Enum.IsDefined(typeof(Keys), key) || (key & Keys.Modifiers) != Keys.None || key == Keys.None || key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin) throw new ArgumentException("Choose a single shortcut key, such as Ctrl+Alt+P or F10.");
            // The enum's own name replaces the typed case, so "f10" is stored as "F10".
            names.Add(key.ToString());
            return string.Join("+", names.ToArray());
        }
        /// <summary>
        /// Throws on an unknown schema or an out-of-range scale, and rewrites Hotkey in place to
        /// its normalized form.
        /// </summary>
        public void Validate()
        {
            if (SchemaVersion != 1) throw new InvalidDataException("Unsupported placement-scaler settings schema.");
            ValidateScale(Scale);
            Hotkey = NormalizeHotkey(Hotkey);
        }
    }

    // Owner-controlled settings outside application code. Writing and syncing
    // a temporary before replacing the destination avoids a truncated
    // preference file after a process/power interruption.
    public sealed class PlacementScalerJsonPreferencesStore : IPlacementScalerPreferencesStore
    {
        private readonly string path;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public PlacementScalerJsonPreferencesStore(string appDirectory)
        {
            // The file name is fixed, and the directory is made absolute once, when the store is
            // constructed.
            path = Path.Combine(Path.GetFullPath(appDirectory), "placement-scaler-settings.json");
        }
        public PlacementScalerPreferences Load()
        {
            // A missing file is not an error; it yields defaults.
            if (!File.Exists(path)) return new PlacementScalerPreferences();
            // Links and files over 4096 bytes are refused before any text is read.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 4096) throw new InvalidDataException("Linked or oversized placement settings are not supported.");
            PlacementScalerPreferences result = json.Deserialize<PlacementScalerPreferences>(File.ReadAllText(path, Encoding.UTF8));
            // A file containing only JSON null deserializes to null, which is reported as empty
            // settings.
            if (result == null) throw new InvalidDataException("Placement settings are empty.");
            result.Validate();
            return result;
        }
        public void Save(PlacementScalerPreferences preferences)
        {
            PlacementScalerPreferences clean = preferences.Copy();
            clean.Validate();
            string parent = Path.GetDirectoryName(path);
            // The directory must already exist, and neither it nor an existing settings file may
            // be a reparse point.
            if (!Directory.Exists(parent) || (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0 || (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)) throw new IOException("Placement settings require an ordinary existing app directory.");
            // The random suffix combined with CreateNew means the temporary write can never
            // overwrite an existing file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(clean));
            using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(data, 0, data.Length);
                // Flushing to disk before the swap keeps the destination from ever holding a
                // partial write.
                output.Flush(true);
            }
            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }

    public sealed class PlacementScalerSessionHost : IDisposable
    {
        /// <summary>
        /// This stays the same object for the controller while the host swaps Client underneath it.
        /// </summary>
        private sealed class ClientProxy : IPlacementScalerClient
        {
            internal IPlacementScalerPilotClient Client;
            internal string BlockedReason;
            public bool Available { get { return Client != null && Client.Available; } }
            public string AvailabilityStatus
            {
                get
                {
                    string blocked = BlockedReason;
                    // A blocked reason takes priority in the status text even while a client is
                    // attached, although Available ignores it.
                    return blocked == null ? (Client == null ? "Connect to a loaded save for the experimental Solar preview pilot." : Client.AvailabilityStatus) : blocked;
                }
            }
            public PlacementPreview ReadPreview()
            {
                // Without a client, the preview is marked Unavailable and carries the current
                // status text.
                return Client == null ? new PlacementPreview { Disposition = PlacementPreviewDisposition.Unavailable, Status = AvailabilityStatus } : Client.ReadPreview();
            }
            public PlacementScaleReceipt Submit(PlacementScaleRequest request)
            {
                if (Client == null) throw new InvalidOperationException(AvailabilityStatus);
                return Client.Submit(request);
            }
        }
        // A malformed or unavailable store must disable persistence but
        // must not prevent the client pilot or the rest of the trainer from
        // starting. Settings then remain session-scoped.
        private sealed class BlockedPreferencesStore : IPlacementScalerPreferencesStore
        {
            private readonly string reason;
            internal BlockedPreferencesStore(string reason) { this.reason = reason; }
            public PlacementScalerPreferences Load() { return new PlacementScalerPreferences(); }
            public void Save(PlacementScalerPreferences preferences) { throw new InvalidOperationException(reason); }
        }
        /// <summary>
        /// When the factory is null, Refresh never creates a client.
        /// </summary>
        private readonly System.Func<IPlacementScalerPilotClient> factory;
        private readonly ClientProxy proxy = new ClientProxy();
        public readonly PlacementScalerController Controller;
        public bool HasClient { get { return proxy.Client != null; } }

        public PlacementScalerSessionHost(System.Func<IPlacementScalerPilotClient> factory, IPlacementScalerPreferencesStore store)
        {
            // If building the controller with the store throws, the controller keeps session
            // settings, saves fail with the blocked reason, and Refresh still creates the client.
            this.factory = factory;
            try { Controller = new PlacementScalerController(proxy, store); }
            catch (Exception ex)
            {
                proxy.BlockedReason = "Placement preferences need repair: " + ex.Message;
                Controller = new PlacementScalerController(proxy, new BlockedPreferencesStore(proxy.BlockedReason));
            }
        }

        /// <summary>
        /// When disconnected, the client is dropped without restoring a preview, and the controller
        /// is refreshed. When connected but not allowed, nothing happens, not even a controller
        /// refresh. When connected and allowed, the client is created once, and a null result from
        /// the factory throws.
        /// </summary>
        public void Refresh(bool connected, bool allowed)
        {
            if (!connected)
            {
                if (HasClient) Detach(false);
                Controller.Refresh();
                return;
            }
            if (!allowed) return;
            if (proxy.Client == null && factory != null)
            {
                IPlacementScalerPilotClient created = factory();
                if (created == null) throw new InvalidOperationException("Placement pilot client was not created.");
                proxy.Client = created;
            }
            Controller.Refresh();
        }

        public void ConfirmFreshSolarPreview()
        {
            // Confirmation is refused without a client or while the controller requires recovery.
            if (proxy.Client == null) throw new InvalidOperationException(proxy.AvailabilityStatus);
            if (Controller.Status == PlacementScalerStatus.RecoveryRequired) throw new InvalidOperationException(Controller.StatusText);
            proxy.Client.ConfirmFreshSolarPreview();
            Controller.Refresh();
        }

        public void Detach(bool restoreVerifiedPreview)
        {
            // The restoring path disarms through the controller while the client is still
            // attached; otherwise ownership is retired instead.
            if (restoreVerifiedPreview) Controller.SetArmed(false);
            else Controller.RetireOwnership();
            IPlacementScalerPilotClient old = proxy.Client;
            // Clearing the field before disposal means the proxy already reports no client if
            // Dispose throws.
            proxy.Client = null;
            if (old != null) old.Dispose();
            Controller.Refresh();
        }
        /// <summary>
        /// Disposal takes the restoring path.
        /// </summary>
        public void Dispose() { Detach(true); }
    }
}
