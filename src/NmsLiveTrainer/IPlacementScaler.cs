/*
 * Declares the placement scaler's contracts. It defines status and outcome enums and a client that
 * reads a preview and submits a scale request for a receipt. A pilot client can also confirm a
 * fresh preview and must be disposed by its owner. A store loads and saves preferences, and the
 * scaler exposes its state and commands to its caller.
 */
using System;

namespace NmsLiveTrainer
{
    public enum PlacementScalerStatus
    {
        Disabled,
        Pending,
        Ready,
        Applied,
        Blocked,
        RecoveryRequired
    }

    public enum PlacementPreviewDisposition
    {
        Unavailable,
        EligibleNewPreview
    }

    /// <summary>
    /// The controller reads a verified write as ExactlyWritten and the native client reports it as
    /// Applied: both names are one outcome.
    /// </summary>
    public enum PlacementWriteOutcome
    {
        RejectedWithoutWrite,
        RolledBackToExpectedBefore,
        Uncertain,
        ExactlyWritten,
        /// <summary>
        /// Applied takes ExactlyWritten's value, so a switch can list only one of the two as a
        /// case. An unset outcome is zero and reads as RejectedWithoutWrite.
        /// </summary>
        Applied = ExactlyWritten
    }

    public interface IPlacementScalerClient
    {
        bool Available { get; }
        string AvailabilityStatus { get; }
        PlacementPreview ReadPreview();
        PlacementScaleReceipt Submit(PlacementScaleRequest request);
    }

    public interface IPlacementScalerPilotClient : IPlacementScalerClient, IDisposable
    {
        PlacementPreview ConfirmFreshSolarPreview();
    }

    public interface IPlacementScalerPreferencesStore
    {
        PlacementScalerPreferences Load();
        void Save(PlacementScalerPreferences preferences);
    }

    public interface IPlacementScaler
    {
        PlacementScalerPreferences Preferences { get; }
        PlacementScalerStatus Status { get; }
        string StatusText { get; }
        bool CanApply { get; }
        bool CanRestore { get; }
        void SetScale(decimal scale);
        void SetHotkey(string hotkey);
        void SetArmed(bool armed);
        void Refresh();
        void ApplyToPreview();
        void RestoreOriginal();
    }
}
