/*
 * Drives a staged flow against an IBaseThemeService: Inspect loads and checks a character
 * snapshot, Select binds one character, ReadPreview fetches counts for the fixed
 * "blackstar-legion" palette, and Apply sends one request built from that preview and sorts the
 * reply into an outcome. The discovery, selected, preview, consumed and uncertain fields carry
 * state between these calls. Each step clears the state that depends on it, so a preview is usable
 * only while its tokens match the current discovery and selection. An unverifiable Apply reply
 * sets uncertain, and nothing in this class clears it. UnavailableBaseThemeService reports itself
 * unavailable and throws from every operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Snapshot from InspectCharacters; Inspect accepts it only with a usable token, both
    /// verification flags true and at least one character.
    /// </summary>
    public sealed class BaseThemeDiscovery
    {
        public string Token { get; set; }
        public bool CompleteRawFamiliesVerified { get; set; }
        public bool ClosedGuardVerified { get; set; }
        public IList<BaseThemeCharacter> Characters { get; set; }
    }

    /// <summary>
    /// Counts for one character and palette; IsBindableCurrentPreview checks its tokens against the
    /// current discovery and selection, and its counts against fixed ranges.
    /// </summary>
    public sealed class BaseThemePreview
    {
        public string Token { get; set; }
        public string DiscoveryToken { get; set; }
        public string CharacterToken { get; set; }
        public string LatestVersionToken { get; set; }
        public string Palette { get; set; }
        public int OwnedBases { get; set; }
        public int AffectedBases { get; set; }
        public int EligibleParts { get; set; }
        public int PartsNeedingChange { get; set; }
        public int SkippedParts { get; set; }
        public int SkippedBases { get; set; }
        public bool OwnershipAndSupportedColorScopeVerified { get; set; }
        public bool FreshNewestPairAndClosedGuardVerified { get; set; }
    }

    /// <summary>
    /// Carries the preview's tokens back to the service so the write is bound to the preview that
    /// was shown; Apply makes a new RequestId each time.
    /// </summary>
    public sealed class BaseThemeRequest
    {
        public string RequestId { get; set; }
        public string PreviewToken { get; set; }
        public string DiscoveryToken { get; set; }
        public string CharacterToken { get; set; }
        public string LatestVersionToken { get; set; }
        public string Palette { get; set; }
    }

    /// <summary>
    /// Apply accepts a reply only when RequestId and PreviewToken echo the request exactly.
    /// </summary>
    public sealed class BaseThemeResult
    {
        public string RequestId { get; set; }
        public string PreviewToken { get; set; }
        public BaseThemeOutcome Outcome { get; set; }
        public bool PairedOutcomeAndColorOnlyDiffVerified { get; set; }
        public bool NoWriteVerified { get; set; }
        public bool OriginalPairRestoredVerified { get; set; }
        public int ChangedBases { get; set; }
        public int ChangedParts { get; set; }
        public string BackupReference { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Available is false, so the controller's EnsureUsable throws the status text before any of
    /// these methods is reached; direct calls throw the same text.
    /// </summary>
    public sealed class UnavailableBaseThemeService : IBaseThemeService
    {
        public bool Available { get { return false; } }
        public bool SupportsGuardedSaveTransaction { get { return false; } }
        public bool RecoveryRequired { get { return false; } }
        public string AvailabilityStatus { get { return "Base color helper is under review. No saves can be changed by this staged view."; } }
        public BaseThemeDiscovery InspectCharacters()
        {
            throw new InvalidOperationException(AvailabilityStatus);
        }
        public BaseThemePreview Preview(string discoveryToken, string characterToken, string semanticPalette)
        {
            throw new InvalidOperationException(AvailabilityStatus);
        }
        public BaseThemeResult Apply(BaseThemeRequest request)
        {
            throw new InvalidOperationException(AvailabilityStatus);
        }
    }

    public sealed class BaseThemeController
    {
        private readonly IBaseThemeService service;
        private BaseThemeDiscovery discovery;
        private BaseThemeCharacter selected;
        private BaseThemePreview preview;
        /// <summary>
        /// Set only by UncertainResult and never reset here, so once true every public operation
        /// throws until a new controller is built.
        /// </summary>
        private bool uncertain;
        /// <summary>
        /// Set by Apply before the service call so a preview is sent at most once; Inspect, Select
        /// and ReadPreview clear it.
        /// </summary>
        private bool consumed;
        public string Status { get; private set; }
        public string BackupReference { get; private set; }
        public bool Available { get { return service.Available && service.SupportsGuardedSaveTransaction; } }
        public bool RecoveryRequired { get { return uncertain || service.RecoveryRequired; } }
        /// <summary>
        /// Returns fresh copies so callers cannot alter the stored snapshot; gives an empty list
        /// before Inspect succeeds.
        /// </summary>
        public IList<BaseThemeCharacter> Characters
        {
            get
            {
                var values = new List<BaseThemeCharacter>();
                if (discovery != null)
                    foreach (var entry in discovery.Characters)
                        values.Add(Copy(entry));
                return values;
            }
        }
        public string SelectedToken { get { return selected == null ? null : selected.Token; } }
        public BaseThemePreview Counts { get { return Copy(preview); } }
        /// <summary>
        /// A preview with PartsNeedingChange 0 can be shown but never applied.
        /// </summary>
        public bool CanApply { get { return Available && !RecoveryRequired && !consumed && IsBindableCurrentPreview(preview) && preview.PartsNeedingChange > 0; } }

        public BaseThemeController(IBaseThemeService service)
        {
            if (service == null) throw new ArgumentNullException("service");
            this.service = service;
            Status = service.AvailabilityStatus;
        }

        private void EnsureUsable()
        {
            // Recovery is checked first, so its message wins even when the service is also
            // unavailable.
            if (RecoveryRequired)
                throw new InvalidOperationException("An unresolved base-theme outcome must be reviewed before another request.");
            if (!Available)
                throw new InvalidOperationException(service.AvailabilityStatus);
        }
        /// <summary>
        /// Non-blank and at most 256 characters.
        /// </summary>
        private static bool IsToken(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length <= 256; }
        /// <summary>
        /// No null check; Inspect rejects null entries before copying, so stored characters are
        /// never null.
        /// </summary>
        private static BaseThemeCharacter Copy(BaseThemeCharacter value)
        {
            return new BaseThemeCharacter { Token = value.Token, AccountLabel = value.AccountLabel, SaveSlot = value.SaveSlot, Name = value.Name, LatestVersionLabel = value.LatestVersionLabel, SupportedLatestVersion = value.SupportedLatestVersion, BlockedReason = value.BlockedReason };
        }
        private static BaseThemePreview Copy(BaseThemePreview value)
        {
            return value == null ? null : new BaseThemePreview { Token = value.Token, DiscoveryToken = value.DiscoveryToken, CharacterToken = value.CharacterToken, LatestVersionToken = value.LatestVersionToken, Palette = value.Palette, OwnedBases = value.OwnedBases, AffectedBases = value.AffectedBases, EligibleParts = value.EligibleParts, PartsNeedingChange = value.PartsNeedingChange, SkippedParts = value.SkippedParts, SkippedBases = value.SkippedBases, OwnershipAndSupportedColorScopeVerified = value.OwnershipAndSupportedColorScopeVerified, FreshNewestPairAndClosedGuardVerified = value.FreshNewestPairAndClosedGuardVerified };
        }
        /// <summary>
        /// Example: OwnedBases 12, AffectedBases 3, EligibleParts 40, PartsNeedingChange 5 passes;
        /// AffectedBases 13 fails (more than owned), and PartsNeedingChange 5 with AffectedBases 0
        /// fails because changed parts need an affected base.
        /// </summary>
        private bool IsBindableCurrentPreview(BaseThemePreview value)
        {
            return value != null && selected != null && discovery != null && IsToken(value.Token) && IsToken(value.LatestVersionToken)
                && value.DiscoveryToken == discovery.Token && value.CharacterToken == selected.Token && value.Palette == "blackstar-legion"
                && value.OwnershipAndSupportedColorScopeVerified && value.FreshNewestPairAndClosedGuardVerified
                && value.OwnedBases >= 0 && value.OwnedBases <= 100000 && value.AffectedBases >= 0 && value.AffectedBases <= value.OwnedBases && value.SkippedBases >= 0 && value.SkippedBases <= 100000
                && value.EligibleParts >= 0 && value.EligibleParts <= 100000 && value.PartsNeedingChange >= 0 && value.PartsNeedingChange <= value.EligibleParts
                && value.SkippedParts >= 0 && value.SkippedParts <= 100000
                && (value.PartsNeedingChange == 0 || value.AffectedBases > 0);
        }
        public void Inspect()
        {
            EnsureUsable();
            // Cleared before the service call so any failure below leaves no stale snapshot,
            // selection or preview.
            preview = null; selected = null; discovery = null; consumed = false;
            var read = service.InspectCharacters();
            // The whole snapshot is refused on any failed check; no partial list is kept.
            if (read == null || !IsToken(read.Token) || !read.CompleteRawFamiliesVerified || !read.ClosedGuardVerified || read.Characters == null || read.Characters.Count == 0)
                throw new InvalidOperationException("The complete closed-game character/save-family snapshot was not verified. No older save is substituted.");
            var tokens = new HashSet<string>();
            var copies = new List<BaseThemeCharacter>();
            foreach (var value in read.Characters)
            {
                // HashSet.Add returns false for a repeated token; slots must lie in 1..30, and one
                // bad entry rejects all.
                if (value == null || !IsToken(value.Token) || !tokens.Add(value.Token) || value.SaveSlot < 1 || value.SaveSlot > 30)
                    throw new InvalidOperationException("Character identities are incomplete or duplicated.");
                copies.Add(Copy(value));
            }
            discovery = new BaseThemeDiscovery { Token = read.Token, CompleteRawFamiliesVerified = true, ClosedGuardVerified = true, Characters = copies };
            // With one character, it is selected and previewed at once; discovery is already
            // stored, so if Select throws for an unsupported character the list stays available.
            if (copies.Count == 1)
            {
                Select(copies[0].Token);
                ReadPreview();
            }
            else
                Status = "Choose the character whose owned bases should receive the theme. Its newest auto/manual version will be used.";
        }
        public void Select(string token)
        {
            EnsureUsable();
            // A failed lookup leaves nothing selected, but an unsupported match stays selected
            // before the throw below, which is why ReadPreview checks support again.
            preview = null; selected = null; consumed = false;
            if (discovery == null) throw new InvalidOperationException("Check your newest saves first.");
            foreach (var character in discovery.Characters)
                if (character.Token == token) { selected = character; break; }
            if (selected == null) throw new InvalidOperationException("Choose a character from the verified list.");
            if (!selected.SupportedLatestVersion)
                throw new InvalidOperationException(selected.BlockedReason ?? "This character's newest version is unsupported; no older version will be changed.");
        }
        public void ReadPreview()
        {
            EnsureUsable();
            preview = null; consumed = false;
            if (selected == null || !selected.SupportedLatestVersion) throw new InvalidOperationException("Choose a supported character first.");
            // The reply is copied before validation so later service-side changes cannot alter the
            // stored preview.
            var value = Copy(service.Preview(discovery.Token, selected.Token, "blackstar-legion"));
            if (!IsBindableCurrentPreview(value))
                throw new InvalidOperationException("Owned-base scope, supported colors or newest save guards were not verified.");
            preview = value;
            Status = value.PartsNeedingChange == 0 ? "No supported parts need a theme change." : "Review the owned-base and part counts, then Apply once. Unrelated save fields and unsupported parts must stay unchanged.";
        }
        public void Apply()
        {
            EnsureUsable();
            if (!CanApply) throw new InvalidOperationException("Check a fresh supported preview before applying.");
            // The copy taken here is what the request is built from and what the reply counts are
            // compared with below.
            var currentPreview = Copy(preview);
            var request = new BaseThemeRequest { RequestId = Guid.NewGuid().ToString("N"), PreviewToken = currentPreview.Token, DiscoveryToken = currentPreview.DiscoveryToken, CharacterToken = currentPreview.CharacterToken, LatestVersionToken = currentPreview.LatestVersionToken, Palette = "blackstar-legion" };
            // Marked before the call so an exception or any outcome still blocks a second Apply
            // with this preview.
            consumed = true;
            BaseThemeResult result;
            try { result = service.Apply(request); }
            catch (Exception error) { UncertainResult("No verified result: " + error.Message); return; }
            if (result == null || result.RequestId != request.RequestId || result.PreviewToken != request.PreviewToken) { UncertainResult("The base-theme result could not be bound to its request."); return; }
            // A verified rejection clears the preview without setting uncertain; a new ReadPreview
            // is needed before CanApply is true again.
            if (result.Outcome == BaseThemeOutcome.RejectedWithoutWrite && result.NoWriteVerified)
            { preview = null; Status = result.Message + " Check the newest save again before another deliberate attempt."; return; }
            // A restore counts only with its verified flag and a non-blank backup reference;
            // otherwise it falls through to the uncertain branch.
            if (result.Outcome == BaseThemeOutcome.OriginalPairRestored && result.OriginalPairRestoredVerified && !string.IsNullOrWhiteSpace(result.BackupReference))
            { preview = null; BackupReference = result.BackupReference; Status = result.Message + " Original save pair restored; check again before retrying."; return; }
            // Success needs the paired flag, a backup reference and counts equal to the preview:
            // for example, preview 3 bases / 40 parts against reply 3 / 39 becomes uncertain.
            if (result.Outcome != BaseThemeOutcome.PairedAndVerified || !result.PairedOutcomeAndColorOnlyDiffVerified || string.IsNullOrWhiteSpace(result.BackupReference) || result.ChangedBases != currentPreview.AffectedBases || result.ChangedParts != currentPreview.PartsNeedingChange)
            { UncertainResult("The paired/color-only result or affected counts were not verified."); return; }
            BackupReference = result.BackupReference;
            Status = "Theme saved for " + result.ChangedBases + " owned bases / " + result.ChangedParts + " parts. Backup: " + result.BackupReference;
        }
        /// <summary>
        /// Clears only the preview; discovery and selection stay, so ReadPreview can be retried.
        /// </summary>
        public void ReadFailed(string message) { preview = null; Status = message; }
        private void UncertainResult(string message)
        {
            // Dropping the preview makes CanApply false, and uncertain makes EnsureUsable throw on
            // every later call.
            uncertain = true; preview = null;
            Status = message + " Do not resend; review the request and backup first.";
        }
    }
}
