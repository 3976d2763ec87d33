using System;
using System.Collections.Generic;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Reads and writes another process's memory. Read returns exactly length bytes or throws.
    /// Write with code true also lifts page protection and flushes the instruction cache.
    /// PauseForCodeWrite suspends the game's threads until the returned lease is disposed, and
    /// refuses while a thread executes inside one of the ranges.
    /// </summary>
    internal interface IMemoryAccess : IDisposable
    {
        bool IsAlive { get; }
        byte[] Read(long address, int length);
        void Write(long address, byte[] data, bool code);
        IDisposable PauseForCodeWrite(IEnumerable<MemoryRange> ranges);
    }
}
