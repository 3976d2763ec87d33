using System;
using System.Diagnostics;

namespace NmsLiveTrainer.WorkshopCandidate
{
    /// <summary>
    /// What the launcher needs of the machine: the one supported game, a started host, and a clock.
    /// </summary>
    public interface IShipRuntimeEnvironment
    {
        WorkshopGameProcess FindGame();
        bool StartHost(ProcessStartInfo info);
        bool HostHasExited { get; }
        DateTime UtcNow { get; }
        void Wait(int milliseconds);
    }

    public interface IShipWorkshopClient
    {
        WorkshopSnapshot Read();
        string Convert(WorkshopSnapshot snapshot, WorkshopShip ship, string targetTypeId, ulong? seed);
        string ConvertTemplate(WorkshopSnapshot snapshot, WorkshopShip target, WorkshopShip template, string requestId);
        WorkshopResult Poll(string requestId);
    }

    /// <summary>
    /// A workshop client bound to the launcher's game process, with the one recovery record of a
    /// submitted conversion.
    /// </summary>
    public interface IShipWorkshopSessionClient : IShipWorkshopClient
    {
        string RecoveryRequestId { get; }
        void EnsureAvailable();
        void RememberRequest(string requestId);
        void ForgetRequest(string requestId);
    }

    public sealed class WorkshopSnapshot
    {
    }

    public sealed class WorkshopShip
    {
    }

    public sealed class WorkshopResult
    {
    }
}
