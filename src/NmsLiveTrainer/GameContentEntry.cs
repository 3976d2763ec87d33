/*
 * A catalogue record describing one piece of game content. Its setters are internal, so only this
 * assembly fills it, and two computed properties are derived from the stored fields.
 */
using System;
using System.Security.Cryptography;

namespace NmsLiveTrainer
{
    public sealed class GameContentEntry
    {
        public string CatalogueId { get; internal set; }
        public string Name { get; internal set; }
        public string CategoryLabel { get; internal set; }
        public string ContentKind { get; internal set; }
        public string Description { get; internal set; }
        public string IconResource { get; internal set; }
        public string PlacementScene { get; internal set; }
        public string CorvettePartCategory { get; internal set; }
        public bool BuildableInShipStructural { get; internal set; }
        public bool BuildableInShipDecorative { get; internal set; }
        public string Availability { get; internal set; }
        public bool IsNew { get; internal set; }
        public System.Collections.Generic.IList<string> SourceTables { get; internal set; }
        public string NameLocalizationKey { get; internal set; }
        public bool NameResolved { get; internal set; }

        /// <summary>
        /// Joins the kind and the id with a colon. For example, kind "A" and id "B" give "A:B", so
        /// the same id under two kinds gives two different identities.
        /// </summary>
        public string QualifiedIdentity
        {
            get { return ContentKind + ":" + CatalogueId; }
        }

        /// <summary>
        /// True when the entry can be built in the structural ship mode. Otherwise it needs a
        /// category that is not empty and is not "None" in any letter case: "none" alone gives
        /// false, while any other non-empty text gives true.
        /// </summary>
        public bool IsCorvettePart
        {
            get
            {
                return BuildableInShipStructural ||
                    (CorvettePartCategory.Length != 0 &&
                     !string.Equals(CorvettePartCategory, "None", StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
