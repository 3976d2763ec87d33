/*
 * Holds a memory span as a start address and a byte length.
 */
namespace NmsLiveTrainer
{
    public sealed class MemoryRange
    {
        public long Address { get; set; }
        public int Length { get; set; }
    }
}
