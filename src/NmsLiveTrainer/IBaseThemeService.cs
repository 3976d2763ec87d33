/*
 * Contract for base-theme changes: availability and recovery state, character discovery, a palette
 * preview keyed by discovery and character tokens, and an apply step.
 */
namespace NmsLiveTrainer
{
    public interface IBaseThemeService
    {
        bool Available { get; }

        bool SupportsGuardedSaveTransaction { get; }

        bool RecoveryRequired { get; }

        string AvailabilityStatus { get; }

        BaseThemeDiscovery InspectCharacters();

        BaseThemePreview Preview(string discoveryToken, string characterToken, string semanticPalette);

        BaseThemeResult Apply(BaseThemeRequest request);
    }
}
