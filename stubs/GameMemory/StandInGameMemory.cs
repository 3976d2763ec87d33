// Stands in for the running game's process memory: an in-memory byte map that the caller lays out.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NmsLiveTrainer.Stubs
{
    internal sealed class StandInGameMemory : IMemoryAccess
    {
        private readonly Dictionary<long, byte[]> regions = new Dictionary<long, byte[]>();
        private bool exited;

        public bool IsAlive { get { return !exited && !Disposed; } }

        public bool Disposed { get; private set; }

        public int Pauses { get; private set; }

        /// <summary>
        /// The next pause returns null, as a game whose threads could not be paused.
        /// </summary>
        public bool FailNextPause { get; set; }

        /// <summary>
        /// The next write stores its bytes inverted, as a game that overwrote them at once.
        /// </summary>
        public bool CorruptNextWrite { get; set; }

        public void Map(long address, byte[] bytes)
        {
            regions[address] = (byte[])bytes.Clone();
        }

        public void Exit()
        {
            exited = true;
        }

        public byte[] Read(long address, int length)
        {
            byte[] region;
            int offset = Locate(address, length, out region);
            byte[] result = new byte[length];
            Buffer.BlockCopy(region, offset, result, 0, length);
            return result;
        }

        public void Write(long address, byte[] data, bool code)
        {
            byte[] region;
            int offset = Locate(address, data.Length, out region);
            byte[] stored = CorruptNextWrite ? data.Select(value => (byte)~value).ToArray() : data;
            CorruptNextWrite = false;
            Buffer.BlockCopy(stored, 0, region, offset, stored.Length);
        }

        public IDisposable PauseForCodeWrite(IEnumerable<MemoryRange> ranges)
        {
            if (FailNextPause)
            {
                FailNextPause = false;
                return null;
            }
            Pauses++;
            return new Lease();
        }

        public void Dispose()
        {
            Disposed = true;
        }

        private int Locate(long address, int length, out byte[] region)
        {
            foreach (KeyValuePair<long, byte[]> pair in regions)
            {
                if (address >= pair.Key && address + length <= pair.Key + pair.Value.Length)
                {
                    region = pair.Value;
                    return (int)(address - pair.Key);
                }
            }
            throw new InvalidOperationException("The stand-in has no memory mapped at 0x" + address.ToString("X") + ".");
        }

        private sealed class Lease : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
