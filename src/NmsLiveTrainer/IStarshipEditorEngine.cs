/*
 * Declares the engine a starship editor drives: connect, read owned ship snapshots, apply edits,
 * disconnect, then dispose.
 */
using System;
using System.Collections.Generic;

namespace NmsLiveTrainer
{
    public interface IStarshipEditorEngine : IDisposable
    {
        bool IsConnected { get; }
        string ConnectionStatus { get; }
        string GamePath { get; }
        void Connect();
        void Disconnect();
        IList<StarshipSnapshot> ReadStarships();
        void Apply(IList<StarshipEdit> edits);
    }
}
