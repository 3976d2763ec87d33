/*
 * Plain data holders for ship editing: StarshipSnapshot describes one ship, StarshipBaseStat pairs
 * a stat id with a value, and StarshipEdit pairs a snapshot with new name, class and stat values.
 */
using System.Collections.Generic;

namespace NmsLiveTrainer {
  public sealed class StarshipBaseStat {
    public string Id { get; set; }
    public float Value { get; set; }
  }

  public sealed class StarshipSnapshot {
    public int SlotIndex { get; set; }
    public string Name { get; set; }
    public string ModelPath { get; set; }
    public string AlternateId { get; set; }
    public string SeedHex { get; set; }
    public bool IsPrimary { get; set; }
    public int Class { get; set; }
    public IList<StarshipBaseStat> BaseStats { get; set; }
    public bool CanEditClass { get; set; }
    public IList<string> EditableBaseStatIds { get; set; }
    public string Identity { get; set; }

    /// <summary>
    /// Internal members are not visible outside this assembly; they keep an address and raw byte
    /// copies beside the public fields.
    /// </summary>
    internal long SessionAddress { get; set; }

    internal byte[] OriginalResource { get; set; }
    internal byte[] OriginalName { get; set; }
    /// <summary>
    /// Jagged arrays hold one byte array per inventory and per stat entry.
    /// </summary>
    internal byte[][] OriginalInventories { get; set; }
    internal byte[][] OriginalStatEntries { get; set; }
  }

  public sealed class StarshipEdit {
    public StarshipSnapshot Original { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Nullable, unlike the snapshot's Class, so an edit can leave it unset.
    /// </summary>
    public int? Class { get; set; }
    public IList<StarshipBaseStat> BaseStats { get; set; }
  }
}
