/*
 * Stores the single in-flight travel request and its phase as one JSON file at a fixed path. Each
 * public call rereads that file through Load, checks the phase and request id against the caller's
 * request, and then rewrites the whole entry through Write. No state is held in memory between
 * calls, so the file on disk is the only record of progress. A trip goes through Reserve, then
 * Claim, then Complete, and each step refuses when the stored phase or id does not match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using NmsLiveTrainer.TravelCandidate;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// Keeps the one trip in flight: reserved, then claimed just before it is sent, then completed
    /// after a safe resume. Until it is completed no other trip is reserved, and only a reserved
    /// trip can be claimed, so a trip is sent at most once.
    /// </summary>
    internal sealed class TravelRequestJournal
    {
        internal const string Reserved = "reserved";
        internal const string Claimed = "claimed";
        internal const string Completed = "completed";

        private readonly string path;

        internal TravelRequestJournal(string path)
        {
            // The path is made absolute once, so Write's temporary files always sit in the same
            // folder as the journal.
            this.path = Path.GetFullPath(path);
        }

        internal sealed class JournalEntry
        {
            public string Phase { get; set; }
            public TravelRequest Request { get; set; }
        }

        /// <summary>
        /// Null when no trip was ever journalled. The game's creation time is compared exactly, and
        /// the serializer reads JSON numbers through decimal, so the time is kept as round-trip
        /// text beside the request.
        /// </summary>
        internal JournalEntry Load()
        {
            // Only a missing file counts as no journal; any file that exists must parse and
            // validate or Load throws.
            if (!File.Exists(path)) return null;
            JavaScriptSerializer json = new JavaScriptSerializer();
            JournalEntry entry = null;
            try
            {
                Dictionary<string, object> raw = json.DeserializeObject(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path))) as Dictionary<string, object>;
                object phase, request, created;
                double seconds;
                // If any of the three keys is missing, or the time is a JSON number instead of
                // text, entry stays null and the check below throws.
                if (raw != null && raw.TryGetValue("Phase", out phase) && raw.TryGetValue("Request", out request) && raw.TryGetValue("ProcessCreationTime", out created) &&
                    created is string && Double.TryParse((string)created, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                {
                    entry = new JournalEntry { Phase = phase as string, Request = json.ConvertToType<TravelRequest>(request) };
                    // The time parsed from the top-level text replaces whatever the Request object
                    // carried, so a value such as "1234.5678" comes back as exactly the same
                    // double.
                    if (entry.Request != null) entry.Request.ProcessCreationTime = seconds;
                }
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException)
            {
                throw new InvalidDataException("The travel journal cannot be read.", error);
            }
            // A phase outside the three constants, or a request that failed to convert, makes the
            // file unreadable rather than empty.
            if (entry == null || entry.Request == null || entry.Phase != Reserved && entry.Phase != Claimed && entry.Phase != Completed)
                throw new InvalidDataException("The travel journal cannot be read.");
            // Stored requests are validated again, so an edited journal cannot return an invalid
            // request.
            TravelValidation.Request(entry.Request);
            return entry;
        }

        internal void Reserve(TravelRequest request)
        {
            TravelValidation.Request(request);
            JournalEntry entry = Load();
            // Reserving overwrites a completed entry; a reserved or claimed one blocks until
            // Complete runs.
            if (entry != null && entry.Phase != Completed)
                throw new InvalidOperationException("An earlier travel request is unfinished. Check its status; no other trip is reserved.");
            Write(new JournalEntry { Phase = Reserved, Request = request });
        }

        internal void Claim(TravelRequest request)
        {
            JournalEntry entry = Load();
            // A second Claim of the same request finds the phase already Claimed and throws, which
            // is how a send is refused a second time.
            if (request == null || entry == null || entry.Phase != Reserved || entry.Request.RequestId != request.RequestId)
                throw new InvalidOperationException("This travel request is not reserved, so it is not sent.");
            entry.Phase = Claimed;
            Write(entry);
        }

        internal void Complete(TravelRequest request)
        {
            JournalEntry entry = Load();
            if (request == null || entry == null || entry.Request.RequestId != request.RequestId)
                throw new InvalidOperationException("This travel request is not in the journal.");
            // Completing twice with the same id is a no-op, and either Reserved or Claimed can
            // move straight to Completed.
            if (entry.Phase == Completed) return;
            entry.Phase = Completed;
            Write(entry);
        }

        private void Write(JournalEntry entry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A fresh Guid per write keeps the temporary names of separate writes apart.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                string text = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "Phase", entry.Phase }, { "Request", entry.Request },
                    { "ProcessCreationTime", entry.Request.ProcessCreationTime.ToString("R", CultureInfo.InvariantCulture) }
                });
                File.WriteAllBytes(temporary, new UTF8Encoding(false).GetBytes(text));
                // File.Replace needs an existing destination, so the first entry uses Move.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                // The temporary file remains here only when Replace or Move did not consume it,
                // for example after a failed write.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
