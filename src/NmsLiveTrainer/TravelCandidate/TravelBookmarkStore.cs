/*
 * Reads and writes bookmarks as one JSON array. Save validates the destination, loads the current
 * list, drops entries with the same galaxy and portal address, appends the new one and rewrites
 * the file through a temporary file beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace NmsLiveTrainer.TravelCandidate
{
    /// <summary>
    /// The user's bookmarks: a JSON array of destinations in one file. A bookmark of an address
    /// already saved replaces the earlier one.
    /// </summary>
    public sealed class TravelBookmarkStore : ITravelBookmarkStore
    {
        private readonly string path;

        public TravelBookmarkStore(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) throw new ArgumentNullException("path");
            // Resolved once, so a later change of working directory does not move the file.
            this.path = Path.GetFullPath(path);
        }

        public IEnumerable<TravelDestination> Read()
        {
            if (!File.Exists(path)) return new List<TravelDestination>();
            try
            {
                return new JavaScriptSerializer().Deserialize<List<TravelDestination>>(File.ReadAllText(path)) ?? new List<TravelDestination>();
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException)
            {
                // Save reads through this too, so an unreadable file stops Save rather than being
                // overwritten.
                throw new InvalidDataException("The travel bookmarks could not be read: " + error.Message, error);
            }
        }

        public void Save(TravelDestination destination)
        {
            TravelValidation.Destination(destination);
            List<TravelDestination> saved = new List<TravelDestination>(Read());
            // The key is galaxy plus address: 2205D058AC1D in galaxy 0 and 2205D058AC1D in galaxy
            // 1 are two bookmarks.
            saved.RemoveAll(item => item.GalaxyIndex == destination.GalaxyIndex && item.PortalHex == destination.PortalHex);
            saved.Add(destination);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(saved));
            // File.Replace needs an existing target, so the first save moves the temporary file
            // instead.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
