/*
 * Plain data holders for companion editing: CompanionSnapshot records one companion slot as read,
 * including internal addresses and the raw record bytes, and CompanionEdit pairs such a snapshot
 * with the requested class and mutation values.
 */
using System.Windows.Forms;

namespace NmsLiveTrainer
{
    public sealed class CompanionSnapshot
    {
        public int SlotIndex { get; set; }
        public string Name { get; set; }
        public string Species { get; set; }
        public string Identity { get; set; }
        public bool UseClassOverrides { get; set; }
        public int[] CoreClasses { get; set; }
        public int[] Mutations { get; set; }
        public int AvailableMutations { get; set; }
        internal long RecordAddress { get; set; }
        internal byte[] OriginalRecord { get; set; }
        internal long SessionAddress { get; set; }
    }

    public sealed class CompanionEdit
    {
        /// <summary>
        /// The snapshot the edit starts from, carrying its slot and record data.
        /// </summary>
        public CompanionSnapshot Original { get; set; }
        public bool UseClassOverrides { get; set; }
        public int[] CoreClasses { get; set; }
        public int[] Mutations { get; set; }
    }
}
