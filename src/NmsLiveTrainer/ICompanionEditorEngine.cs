/*
 * Disposable contract for a companion editor that connects, reads companion snapshots, applies a
 * list of edits, and disconnects.
 */
using System;
using System.Collections.Generic;

namespace NmsLiveTrainer
{
    public interface ICompanionEditorEngine : IDisposable
    {
        bool IsConnected { get; }
        string ConnectionStatus { get; }
        string GamePath { get; }
        void Connect();
        void Disconnect();
        IList<CompanionSnapshot> ReadCompanions();
        void Apply(IList<CompanionEdit> edits);
    }
}
