/*
 * Wraps an inner workshop client and a launcher so that a template conversion can be tied to one
 * game process. Before a request is submitted, its id is written to a private recovery file
 * together with the pid and start ticks of the game the launcher currently holds. RefreshRecovery
 * runs on availability checks, on reads and before remembering or forgetting a request. It loads
 * RecoveryRequestId only when the stored identity matches the current game, so a record from
 * another process is ignored. ConvertTemplate refuses any id other than the remembered one, so
 * RememberRequest must succeed first; ForgetRequest deletes the record for a matching id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace NmsLiveTrainer.WorkshopCandidate
{
    /// <summary>
    /// Binds a typed Ship Workshop operation to the launcher-confirmed process.
    /// The recovery file is the only persisted state and stores an opaque request
    /// id together with one live process identity.
    /// </summary>
    public sealed class LauncherShipWorkshopClient : IShipWorkshopSessionClient
    {
        private readonly IShipWorkshopClient inner;
        private readonly ShipRuntimeLauncher launcher;
        private readonly string recoveryPath;
        /// <summary>
        /// Request id from the recovery file when the file matches the current game, otherwise
        /// null; set only by RefreshRecovery, RememberRequest and ForgetRequest.
        /// </summary>
        public string RecoveryRequestId { get; private set; }

        public LauncherShipWorkshopClient(IShipWorkshopClient inner, ShipRuntimeLauncher launcher)
            : this(inner, launcher, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "calrafenSky", "ship-workshop-request.json"))
        {
        }

        public LauncherShipWorkshopClient(IShipWorkshopClient inner, ShipRuntimeLauncher launcher, string recoveryPath)
        {
            if (inner == null || launcher == null) throw new ArgumentNullException();
            this.inner = inner;
            this.launcher = launcher;
            // Kept as a full path so the parent walk in VerifyAbsentReparseTarget reaches every
            // directory above the file.
            this.recoveryPath = Path.GetFullPath(recoveryPath);
        }

        public void EnsureAvailable()
        {
            launcher.EnsureAvailable();
            RefreshRecovery();
        }

        public WorkshopSnapshot Read()
        {
            WorkshopSnapshot snapshot = inner.Read();
            RefreshRecovery();
            return snapshot;
        }

        /// <summary>
        /// Conversion to a chosen type is not offered through this client; this method always
        /// throws.
        /// </summary>
        public string Convert(
            WorkshopSnapshot snapshot, WorkshopShip ship, string targetTypeId, ulong? seed)
        {
            throw new InvalidOperationException(
                "Only compatible owned-template conversion is supported.");
        }

        public string ConvertTemplate(
            WorkshopSnapshot snapshot, WorkshopShip target, WorkshopShip template, string requestId)
        {
            // Nothing is sent unless a RememberRequest for this same id has succeeded for the
            // current game.
            if (RecoveryRequestId != requestId)
                throw new InvalidOperationException(
                    "The request recovery record was not saved. No conversion was submitted.");
            return inner.ConvertTemplate(snapshot, target, template, requestId);
        }

        public WorkshopResult Poll(string requestId) { return inner.Poll(requestId); }

        /// <summary>
        /// Persists requestId, which must be 32 lowercase hex characters, for the current game. It
        /// refuses when no game has been read, or when a different request is already recorded for
        /// that game; remembering the same id again is allowed. The JSON goes to a unique temporary
        /// file, is flushed to disk, and then takes the recovery file's name through File.Replace
        /// or File.Move, so a half-written file never carries that name.
        /// </summary>
        public void RememberRequest(string requestId)
        {
            if (!ShipRuntimeLauncher.IsLowerHexOfLength(requestId, 32) || launcher.Game == null)
                throw new InvalidOperationException("Read the current game before submitting.");
            RefreshRecovery();
            if (RecoveryRequestId != null && RecoveryRequestId != requestId)
                throw new InvalidOperationException(
                    "Resolve the earlier conversion before starting another.");

            VerifyAbsentReparseTarget(recoveryPath);
            Directory.CreateDirectory(Path.GetDirectoryName(recoveryPath));
            // Checked again after CreateDirectory so that newly created or existing folders are
            // inspected as well.
            VerifyAbsentReparseTarget(recoveryPath);
            // An existing file is read with a 2048-byte cap before it is replaced; any exception
            // from that read stops the write.
            if (File.Exists(recoveryPath)) ShipRuntimeLauncher.ReadPrivateJsonFile(recoveryPath, 2048);
            string temporary = recoveryPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "schemaVersion", 1 },
                    { "pid", launcher.Game.Pid },
                    { "startedTicks", launcher.Game.StartedTicks.ToString(
                        CultureInfo.InvariantCulture) },
                    { "requestId", requestId }
                });
                byte[] bytes = new UTF8Encoding(false).GetBytes(json);
                using (FileStream output = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
                if (File.Exists(recoveryPath)) File.Replace(temporary, recoveryPath, null);
                else File.Move(temporary, recoveryPath);
                RecoveryRequestId = requestId;
            }
            finally
            {
                // After a successful move or replace the temporary file no longer exists; it
                // remains only after a failure and is removed here.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Deletes the record only when it belongs to the current game and names this id; in every
        /// other case it does nothing.
        /// </summary>
        public void ForgetRequest(string requestId)
        {
            RefreshRecovery();
            if (RecoveryRequestId != requestId) return;
            VerifyAbsentReparseTarget(recoveryPath);
            File.Delete(recoveryPath);
            RecoveryRequestId = null;
        }

        /// <summary>
        /// Clears the id, then reloads it when the file exists and a game is known. A malformed
        /// file throws: a wrong schema, non-numeric or non-positive start ticks, or a bad id. A
        /// well-formed record for another process leaves the id null; for example, a record with
        /// pid 100 is ignored when the current game has pid 200.
        /// </summary>
        private void RefreshRecovery()
        {
            RecoveryRequestId = null;
            if (!File.Exists(recoveryPath) || launcher.Game == null) return;
            VerifyAbsentReparseTarget(recoveryPath);
            Dictionary<string, object> value = ShipRuntimeLauncher.ReadPrivateJsonFile(recoveryPath, 2048);
            long started;
            if (ShipRuntimeLauncher.ReadRequiredInt(value, "schemaVersion") != 1 ||
                !long.TryParse(ShipRuntimeLauncher.ReadRequiredString(value, "startedTicks"),
                    NumberStyles.None, CultureInfo.InvariantCulture, out started) ||
                started <= 0 ||
                !ShipRuntimeLauncher.IsLowerHexOfLength(
                    ShipRuntimeLauncher.ReadRequiredString(value, "requestId"), 32))
                throw new InvalidDataException("Invalid private ship-request recovery file.");
            if (ShipRuntimeLauncher.ReadRequiredInt(value, "pid") != launcher.Game.Pid ||
                started != launcher.Game.StartedTicks)
                return;
            RecoveryRequestId = ShipRuntimeLauncher.ReadRequiredString(value, "requestId");
        }

        /// <summary>
        /// Walks every existing directory from the file's parent up to the root and refuses any
        /// reparse point, then refuses the file itself if it is one.
        /// </summary>
        private static void VerifyAbsentReparseTarget(string path)
        {
            for (DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(path));
                 directory != null; directory = directory.Parent)
            {
                if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Linked recovery paths are not allowed.");
            }
            if (File.Exists(path) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Linked recovery files are not allowed.");
        }
    }
}
