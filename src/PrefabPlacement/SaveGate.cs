/*
 * Serializes save edits across processes with a marker file under root/save-mutation.
 * AcquireForOperation checks the operation name, request id and path chain, refuses while any of
 * four pending request files or an existing marker is present, then creates the marker with
 * CreateNew, reopens it for reading and keeps that stream open inside a SaveLease. RunGated wraps
 * one operation: precondition, lease, precondition again, run, then release through
 * ReleaseAfterVerification, which re-verifies the outcome and the marker hash before deleting the
 * marker. A marker left behind blocks every later acquisition, because any existing marker counts
 * as held.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PrefabPlacement
{
    internal static class SaveOperations
    {
        /// <summary>
        /// Run one save operation while holding the shared save lease. The lease is
        /// released only after the result (or, on failure, the safe outcome) has
        /// been verified.
        /// </summary>
        internal static T RunGated<T>(SaveGate gate, string operation, string requestId, Action precondition, Func<T> run, Action<T> verifyResult, Action verifyFailure)
        {
            if (gate == null || precondition == null || run == null || verifyResult == null || verifyFailure == null)
                throw new ArgumentNullException("Whole-operation save gate dependencies required.");
            // The first check runs before the lease, so an operation that cannot start fails
            // without creating the marker; it runs again once the lease is held.
            precondition();
            using (SaveLease lease = gate.Acquire(operation, requestId))
            {
                T result;
                try
                {
                    precondition();
                    result = run();
                }
                catch
                {
                    // The failure verifier must pass before the marker is deleted; if it or the
                    // release throws, that exception propagates in place of the original and the
                    // marker stays.
                    lease.ReleaseAfterVerification(verifyFailure);
                    throw;
                }
                // If this release throws, leaving the using block only closes the held stream and
                // the marker file remains, refusing later acquisitions.
                lease.ReleaseAfterVerification(() => verifyResult(result));
                return result;
            }
        }
    }

    /// Cross-process deliberate save operation. A marker file under the app root
    /// holds the lease; pending-base-theme.json, pending-content-kit.json,
    /// pending-account-unlocks.json and pending-companion-install.json requests
    /// that are still present cancel the operation before any save edit.
    internal sealed class SaveGate
    {
        private readonly string appRoot, directory, marker;
        /// <summary>
        /// Serializes acquisitions within this process; another process is held off by CreateNew on
        /// the marker.
        /// </summary>
        private readonly object sync = new object();
        internal SaveGate(string root)
        {
            appRoot = Path.GetFullPath(root);
            directory = Path.Combine(appRoot, "save-mutation");
            marker = Path.Combine(directory, "pending-save-operation.json");
        }

        internal string MarkerPath
        {
            get { return marker; }
        }

        /// <summary>
        /// True whenever the marker exists, whether it belongs to a live lease or was left after a
        /// failure; its contents are not read here.
        /// </summary>
        internal bool HeldOrRecoveryRequired
        {
            get
            {
                ValidatePathChain(marker);
                try
                {
                    // Used as an existence probe: a missing file or directory means no lease, and
                    // any other error propagates.
                    File.GetAttributes(marker);
                    return true;
                }
                catch (FileNotFoundException)
                {
                    return false;
                }
                catch (DirectoryNotFoundException)
                {
                    return false;
                }
            }
        }

        internal SaveLease Acquire(string operation, string requestId)
        {
            return AcquireForOperation(operation, requestId, null);
        }

        internal SaveLease AcquireForOperation(string operation, string requestId, string pairRequestRoot)
        {
            lock (sync)
            {
                // Only these five names are accepted, and prefab-paste alone must also supply
                // pairRequestRoot.
                if (operation != "base-theme" && operation != "companion-add" && operation != "prefab-paste" &&
                    operation != "content-kit" && operation != "account-unlocks")
                    throw new InvalidDataException("Unknown save operation.");
                // A 32-character lowercase hex id, such as Guid.ToString("N") output, passes;
                // uppercase hex or a null id fails.
                if (!Regex.IsMatch(requestId ?? "", "^[a-f0-9]{32}$"))
                    throw new InvalidDataException("Exact deliberate request ID required.");
                if (operation == "prefab-paste")
                {
                    // The trailing separator makes the check require a path inside the root: with
                    // root C:\App, C:\AppOther\x does not start with C:\App\ and is rejected, as
                    // is the root itself.
                    string rootPrefix = appRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (string.IsNullOrEmpty(pairRequestRoot) ||
                        !Path.GetFullPath(pairRequestRoot).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Prefab lease requires its fixed app-owned transaction root.");
                    pairRequestRoot = Path.GetFullPath(pairRequestRoot);
                    ValidatePathChain(pairRequestRoot);
                }
                else if (pairRequestRoot != null)
                    throw new InvalidDataException("Unexpected prefab root on a legacy save operation.");

                ValidatePathChain(appRoot);
                ValidatePathChain(directory);
                ValidatePathChain(marker);
                // Checked before the marker exists and again after it is written, so a pending
                // request that appears in between still cancels; if the second check throws, the
                // marker already written is not deleted here.
                RejectPendingRequests();
                if (HeldOrRecoveryRequired)
                    throw new IOException("A shared save operation is active or uncertain. No new save edit is allowed.");

                Directory.CreateDirectory(directory);
                ValidatePathChain(directory);
                // The marker body holds a version, the operation, request id, prefab root (null
                // for other operations) and a fresh GUID, so two markers for the same request
                // never hash alike.
                byte[] content = new UTF8Encoding(false, true).GetBytes(new JavaScriptSerializer().Serialize(
                    new SaveRequest<int, string, string, string, string>(1, operation, requestId, pairRequestRoot, Guid.NewGuid().ToString("N"))));
                string sha = ComputeSha256(content);
                // CreateNew fails if another process created the marker after the check above;
                // Flush(true) asks the OS to write it through to disk.
                using (FileStream created = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created.Write(content, 0, content.Length);
                    created.Flush(true);
                }

                FileStream held = null;
                try
                {
                    // FileShare.Read lets others read the marker while the lease holds it, but
                    // refuses other handles that ask to write or delete it.
                    held = new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The 4096-byte cap matches the limit used when the lease is released.
                    if (ComputeSha256(ReadBoundedMarker(held, 4096)) != sha)
                        throw new IOException("Shared lease changed during acquisition.");
                    RejectPendingRequests();
                    return new SaveLease(marker, sha, held);
                }
                catch
                {
                    if (held != null) held.Dispose();
                    throw;
                }
            }
        }

        private void RejectPendingRequests()
        {
            // Any of these four files still present cancels the operation; none of them is read or
            // adopted.
            RejectPendingRequest(Path.Combine(appRoot, "base-theme-helper", "requests", "pending-base-theme.json"));
            RejectPendingRequest(Path.Combine(appRoot, "content-kit-helper", "requests", "pending-content-kit.json"));
            RejectPendingRequest(Path.Combine(appRoot, "account-unlock-helper", "requests", "pending-account-unlocks.json"));
            RejectPendingRequest(Path.Combine(appRoot, "save-add-requests", "pending-companion-install.json"));
        }

        private static void RejectPendingRequest(string path)
        {
            ValidatePathChain(path);
            try
            {
                File.GetAttributes(path);
                throw new IOException("An existing theme/companion outcome is unresolved; it is not adopted.");
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        /// <summary>
        /// Walks from the full path up to the volume root and throws if any existing component is a
        /// reparse point such as a symbolic link or junction; missing components are skipped so
        /// paths not yet created pass, and GetDirectoryName returning null at the root ends the
        /// loop.
        /// </summary>
        internal static void ValidatePathChain(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                try
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Reparse paths are unsupported.");
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                string parent = Path.GetDirectoryName(current);
                if (parent == current)
                    return;
                current = parent;
            }
        }

        /// <summary>
        /// Rejects empty streams and any longer than maximum, then reads from position 0 until the
        /// buffer is full, throwing if the stream ends early.
        /// </summary>
        internal static byte[] ReadBoundedMarker(Stream stream, int maximum)
        {
            if (stream.Length < 1 || stream.Length > maximum)
                throw new InvalidDataException("Unbounded shared marker.");
            stream.Position = 0;
            byte[] buffer = new byte[(int)stream.Length];
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                    throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Lowercase hex with no separators, the same form as the hash constants compared
        /// elsewhere.
        /// </summary>
        internal static string ComputeSha256(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// Owned lease on the shared save marker, held open until it is released.
    internal sealed class SaveLease : IDisposable
    {
        private readonly string path;
        private readonly string hash;
        /// <summary>
        /// Stays open from acquisition to release so that other handles cannot rewrite or delete
        /// the marker meanwhile.
        /// </summary>
        private FileStream hold;
        /// <summary>
        /// Set only after the marker is deleted, so a second release call throws.
        /// </summary>
        private bool released;
        internal SaveLease(string markerPath, string sha256, FileStream held)
        {
            path = markerPath;
            hash = sha256;
            hold = held;
        }

        internal string Path
        {
            get { return path; }
        }

        internal string Sha256
        {
            get { return hash; }
        }

        /// Remove a lease by deleting the already-owned marker after its
        /// contents and the safe outcome have been verified again.
        internal void ReleaseAfterVerification(Action verifySafeClosedOutcome)
        {
            // The verifier runs twice: once while the original stream is still held, and again
            // after that stream is closed and the marker reread, just before deletion.
            if (released || hold == null || verifySafeClosedOutcome == null)
                throw new InvalidOperationException("An owned lease and exact safe-outcome verifier are required.");
            verifySafeClosedOutcome();
            SaveGate.ValidatePathChain(path);
            if (SaveGate.ComputeSha256(SaveGate.ReadBoundedMarker(hold, 4096)) != hash)
                throw new IOException("Lease owner changed; it is retained.");
            // The held stream must close before File.Delete, because it was opened without
            // FileShare.Delete.
            hold.Dispose();
            hold = null;
            SaveGate.ValidatePathChain(path);
            using (FileStream second = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                if (SaveGate.ComputeSha256(SaveGate.ReadBoundedMarker(second, 4096)) != hash)
                    throw new IOException("Lease changed before clear.");
            verifySafeClosedOutcome();
            SaveGate.ValidatePathChain(path);
            using (FileStream second = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                if (SaveGate.ComputeSha256(SaveGate.ReadBoundedMarker(second, 4096)) != hash)
                    throw new IOException("Lease changed during final verification; it is retained.");
            // Reached only after both rereads match the hash taken at acquisition; any earlier
            // throw leaves the marker in place.
            File.Delete(path);
            released = true;
        }

        /// <summary>
        /// Only closes the stream and never deletes the marker, so a lease that was not released
        /// leaves the gate held.
        /// </summary>
        public void Dispose()
        {
            if (hold != null)
            {
                hold.Dispose();
                hold = null;
            }
        }
    }
}
