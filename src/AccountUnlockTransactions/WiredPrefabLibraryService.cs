/*
 * Runs a guarded, step-by-step flow that appends one stored wired prefab layout to an owned base
 * in a game save pair, with every public step serialised by a single lock. Callers go
 * InspectCharacters, then InspectBases, then optionally ListLayouts, then PreviewPlacement, then
 * Place. Each step issues fresh random tokens that the next step must echo back, and rescanning or
 * reselecting clears the later tokens. Save data is only inspected from copies written under the
 * request root. The live pair, the Steam owner and the closed-game guard are re-checked around
 * each step, and Place hands a CopiedPairContext with re-check callbacks to the bound writer.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using NmsLiveTrainer;
using AccountUnlockTransactions;

namespace AccountUnlockTransactions {
 sealed class WriteReceipt { internal string RequestId; internal string IntentSha256; internal string ReceiptSha256; internal string BackupReference; internal string Message; internal PairWriteOutcome Outcome; internal bool ExactAppendAndWirePairVerified, NoWriteAttemptedVerified, OriginalPairRestoredVerified, NoPublicationReplay; }
 sealed class AppendPlan { internal string RequestId, PreviewToken, RequestJsonPath, SpecSha256; internal int ExistingObjects, AppendedObjects, AppendedWires, SourceWires; internal bool CompleteWiredAssemblyPreparedVerified, NativeLoaderPoseAuthorityVerified, ExperimentalPilotAcknowledged, NativeSocketGraphVerified, NativeReloadVerified, PoweredGameplayVerified; }
 sealed class ChallengeRecord { internal string RequestId, IntentSha256, ChallengeId, Phase, Path; internal IDictionary<string, object> Binding; }
 /// <summary>
 /// Carries everything the writer needs for one placement. Publication fills it, the three Action
 /// fields point back at the service's own re-checks, and RunDirectory, OriginalDirectory and Stage
 /// stay null until PrepareCopiedPair is invoked through its delegate.
 /// </summary>
 sealed class CopiedPairContext {
  internal string RequestId, PreviewToken, DestinationBaseToken, AnchorToken, CharacterToken, RunDirectory, OriginalDirectory; internal string RawArchiveJson, RawEnvelopeJson; internal SaveEntry Target; internal FolderLease RawFamily; internal SteamThemeIdentity Owner; internal VerificationRecord Derived; internal WiredAssemblyResult Stage; internal Action RequireOriginalNewest; internal Action RequireOwnerAndUnrelatedFamily; internal Action RequireImmutablePayload; internal Func<CopiedPairContext, WiredAssemblyResult> PrepareCopiedPair;
 }
}

namespace PrefabPlacement {
 sealed class WiredPrefabLibraryService : NmsLiveTrainer.IPrefabLibraryService {
  /// <summary>
  /// The token maps, the consumed request ids and the selection fields (raw, owner, target, copied
  /// and the three tokens) form the shared state that every public method reads or resets under
  /// sync. The hold flag is only ever set to true, by Place.
  /// </summary>
  readonly object sync = new object(); readonly string saveRoot, requestRoot; readonly Dictionary<string, IList<SaveEntry>> characters = new Dictionary<string, IList<SaveEntry>>(); readonly Dictionary<string, Dictionary<string, object>> bases = new Dictionary<string, Dictionary<string, object>>(); readonly Dictionary<string, AnchorRecord> anchors = new Dictionary<string, AnchorRecord>(); readonly Dictionary<string, PlacementRecord> placements = new Dictionary<string, PlacementRecord>(); readonly HashSet<string> consumed = new HashSet<string>(); readonly Action requireClosedAndBuild; readonly IThemeIdentityStore identity; readonly IThemeKitBridge backend; readonly PrefabLibraryReader source; readonly IIdentityProbe payloadProbe; readonly IPrefabPlacementBackend writer; readonly Func<bool> sharedHeld; readonly bool reviewedReadEnabled; readonly int budget; FolderLease raw; SteamThemeIdentity owner; SaveEntry target; PrefabSaveInspection copied; string discoveryToken, snapshotToken, characterToken; bool hold;
  /// <summary>
  /// Both roots are made absolute once, so later prefix and equality checks compare full paths. A
  /// null sharedHeld becomes a delegate returning false. The budget check runs after the fields are
  /// assigned, so a value outside 1 to 10000, such as 0 or 10001, still throws and no instance is
  /// returned.
  /// </summary>
  internal WiredPrefabLibraryService(string saveRoot, string requestRoot, Action requireClosedAndBuild, IThemeIdentityStore identity, IThemeKitBridge backend, PrefabLibraryReader source, IIdentityProbe payloadProbe, IPrefabPlacementBackend writer, Func<bool> sharedHeld, int budget, bool reviewedReadEnabled){ this.saveRoot=Path.GetFullPath(saveRoot); this.requestRoot=Path.GetFullPath(requestRoot); this.requireClosedAndBuild=requireClosedAndBuild; this.identity=identity; this.backend=backend; this.source=source; this.payloadProbe=payloadProbe; this.writer=writer; this.sharedHeld=sharedHeld ?? delegate { return false; }; this.budget=budget; this.reviewedReadEnabled=reviewedReadEnabled; if(budget<1 || budget>10000) throw new ArgumentException("Explicit copied-append budget required."); }
  public bool Available { get { return reviewedReadEnabled && backend != null && backend.Available; } }
  public bool SupportsLibraryCapture { get { return false; } }
  public bool SupportsGuardedPlacement { get { return Available && writer != null && writer.Available; } }
  /// <summary>
  /// Once Place sets hold, this stays true for the life of the instance because nothing here resets
  /// it. From then on RequireReady blocks every step.
  /// </summary>
  public bool RecoveryRequired { get { return hold || sharedHeld() || (writer != null && writer.RecoveryRequired); } }
  public string AvailabilityStatus { get { return writer == null ? "The destination and complete-layout planner are staged; the reviewed paired-commit adapter is not bound. No placement can be applied." : writer.AvailabilityStatus; } }
  /// <summary>
  /// The order is availability first, then pending recovery, then the workspace location check, so
  /// an unbound backend reports AvailabilityStatus rather than a recovery message.
  /// </summary>
  void RequireReady(){ if(!Available) throw new InvalidOperationException(AvailabilityStatus); if(RecoveryRequired) throw new IOException("A save-edit outcome needs review before another request. Do not resend it."); RequireOutsideLiveSaves(requestRoot); }
  void CloseGuard(){ requireClosedAndBuild(); }
  /// <summary>
  /// A trailing separator is appended to both sides so a sibling folder is not taken as a prefix.
  /// For example, a workspace ending in NMSBackup becomes "NMSBackup\", which does not start with
  /// "NMS\", so it passes, while any folder below NMS throws. The comparison ignores case.
  /// </summary>
  static void RequireOutsideLiveSaves(string path){ string steam=Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"HelloGames","NMS")).TrimEnd(Path.DirectorySeparatorChar); if((Path.GetFullPath(path)+Path.DirectorySeparatorChar).StartsWith(steam+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Prefab helper workspace cannot be inside live saves."); }
  /// <summary>
  /// Rescans from scratch. Clearing the selection here means any earlier snapshot, base, anchor or
  /// preview token stops matching.
  /// </summary>
  public PrefabDiscovery InspectCharacters(){
   lock(sync){
    RequireReady(); CloseGuard(); characters.Clear();
    ClearSelection(); owner=identity.GetIdentity(); raw=SaveScanner.Inspect(saveRoot);
    // The loop variable shadows the target field, which ClearSelection has just nulled. The
    // helper's findings are written onto the SaveEntry objects inside raw, and the later grouping
    // reads them from there.
    foreach(var target in raw.Saves.Where(s=>s.SupportedName && s.CompletePair)){
     string workDirectory=Stage("inspect"), root=WriteOriginal(target,workDirectory,false);
     var verified=((IThemeKitService)backend).InspectCopiedSave(workDirectory,root,target.Name,target.Data,target.Metadata);
     // A missing result, or a slot outside 1 to 30, aborts the whole scan rather than skipping
     // that save.
     if(verified==null || verified.SaveSlot<1 || verified.SaveSlot>30) throw new InvalidDataException("Copied helper did not identify the character.");
     target.SaveSlot=verified.SaveSlot; target.SaveName=verified.SaveName; target.SaveKind=verified.SaveKind; target.ContextName=verified.ContextName; target.BlockedReason=verified.Compatible?null:(verified.Error ?? "Newest version unsupported.");
    }
    // Re-checking after all copies confirms the folder scan did not change while the copies were
    // being inspected.
    ClosedAgain(); var characterList=new List<BaseThemeCharacter>();
    // If Newest throws, its message becomes the blocked reason and the family's latest SavedUtc
    // entry is shown instead. An owner mismatch overrides any earlier reason.
    foreach(var family in SaveScanner.GroupCharacters(raw)){ string token=NewToken(); characters.Add(token,family); SaveEntry newest=null; string reason=null; try{ newest=SaveScanner.Newest(family); }catch(InvalidOperationException ex){ reason=ex.Message; } if(newest==null) newest=family.OrderByDescending(s=>s.SavedUtc).First(); if(!SteamThemeIdentityProvider.BelongsTo(owner,newest.Directory)) reason="Different verified Steam account.";
     characterList.Add(new BaseThemeCharacter{Token=token,AccountLabel=SteamThemeIdentityProvider.BelongsTo(owner,newest.Directory)?"Current Steam account":"Other Steam account",SaveSlot=newest.SaveSlot,Name=newest.SaveName ?? "Unnamed save",LatestVersionLabel=newest.SaveKind+" · "+newest.SavedUtc.ToLocalTime().ToString("g",CultureInfo.CurrentCulture),SupportedLatestVersion=reason==null,BlockedReason=reason});
    }
    // Replacing discoveryToken invalidates character tokens from any earlier InspectCharacters
    // call, because InspectBases compares against this value.
    discoveryToken=NewToken(); ClosedAgain(); return new PrefabDiscovery{Token=discoveryToken,CompleteRawFamiliesVerified=true,ClosedGuardVerified=true,Characters=characterList.AsReadOnly()};
   }
  }
  public PrefabBaseSnapshot InspectBases(string discovery, string character){
   lock(sync){
    // The character token must come from the current discovery. The target is always re-derived as
    // the family's newest pair, not taken from the listing.
    RequireReady(); if(discovery!=discoveryToken || !characters.ContainsKey(character??"")) throw new InvalidDataException("Choose a current verified character."); ClosedAgain(); ClearSelection(); target=SaveScanner.Newest(characters[character]); characterToken=character; ClosedTarget();
    string workDirectory=Stage("bases"), root=WriteOriginal(target,workDirectory,true);
    // The copy must match the target's slot and context, and it must have root JSON, before the
    // planner is allowed to run on it.
    copied=((IThemeKitService)backend).InspectCopiedSave(workDirectory,root,target.Name,target.Data,target.Metadata); if(copied==null || !copied.Compatible || string.IsNullOrEmpty(copied.RootJson) || copied.SaveSlot!=target.SaveSlot || copied.ContextName!=target.ContextName) throw new InvalidDataException("Copied character/context differs from newest target.");
    var result=RunPlanner("bases",null); if(!PrefabDtoReader.GetBool(result,"CopiedOwnerScopeVerified")) throw new InvalidDataException("Owned base inspection missing.");
    // Bases, anchors and placements are cleared again here, so a failure above leaves no stale
    // choices behind.
    bases.Clear(); anchors.Clear(); placements.Clear(); snapshotToken=NewToken(); var exposed=new List<PrefabBaseChoice>();
    // The Index and BeforeRevision reads act only as validation, since their values are discarded.
    // A malformed row throws and aborts the whole snapshot.
    foreach(object raw in PrefabDtoReader.ExpectRows(PrefabDtoReader.GetRequiredField(result,"Bases"))){ var baseRow=PrefabDtoReader.ExpectDictionary(raw); PrefabDtoReader.GetCount(baseRow,"Index"); PrefabDtoReader.ValidateHash(PrefabDtoReader.GetText(baseRow,"BeforeRevision")); string baseToken=NewToken(); bases.Add(baseToken,baseRow); var choices=new List<PrefabAnchorChoice>();
     // Only two anchor kinds are accepted, and any other kind aborts. Each anchor token records
     // its base token so PreviewPlacement can reject an anchor paired with a different base.
     foreach(object rawAnchor in PrefabDtoReader.ExpectRows(PrefabDtoReader.GetRequiredField(baseRow,"Anchors"))){ var anchor=PrefabDtoReader.ExpectDictionary(rawAnchor); string kind=PrefabDtoReader.GetText(anchor,"Kind"); if(kind!="SavedBaseOrigin" && kind!="StockMarkerPivot") throw new InvalidDataException("Unknown anchor kind."); string anchorToken=NewToken(); anchors.Add(anchorToken,new AnchorRecord{BaseToken=baseToken,Choice=PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(anchor,"Choice"))}); choices.Add(new PrefabAnchorChoice{Token=anchorToken,BaseToken=baseToken,Label=kind=="SavedBaseOrigin"?"Default base position":PrefabDtoReader.GetText(anchor,"Label"),Kind=kind=="SavedBaseOrigin"?PrefabAnchorKind.SavedBaseOrigin:PrefabAnchorKind.StockMarkerPivot,SavedPoseAndRevisionVerified=true}); }
     exposed.Add(new PrefabBaseChoice{Token=baseToken,Name=PrefabDtoReader.GetText(baseRow,"Name"),ContextLabel=PrefabDtoReader.GetText(baseRow,"Context"),LocationLabel="Planetary base",OwnedCurrentPlanetaryScopeVerified=true,Anchors=choices.AsReadOnly()}); }
    // LatestVersionToken is the Fingerprint of the target, so it changes if either file's hash or
    // write time changes.
    ClosedTarget(); return new PrefabBaseSnapshot{Token=snapshotToken,DiscoveryToken=discoveryToken,CharacterToken=character,LatestVersionToken=Fingerprint(target),FreshNewestPairClosedAndOwnerVerified=true,Bases=exposed.AsReadOnly(),SkippedForeignOrUnsupportedBases=PrefabDtoReader.GetCount(result,"SkippedBases")};
   }
  }
  /// <summary>
  /// An archive whose author, platform token, slot or source context differs from the selected
  /// owner and copy yields an empty list rather than an error. A matching archive that the planner
  /// does not verify throws. The counts come from the probed payload record, not from the archive.
  /// </summary>
  public IList<PrefabLayoutInfo> ListLayouts(){ lock(sync){ RequireReady(); if(copied==null) return new PrefabLayoutInfo[0]; ClosedTarget(); string raw=source.RawArchiveJson; var root=StrictJson.Parse(raw); var body=PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(root,"Body")); if(PrefabDtoReader.GetText(body,"AuthorUID")!=owner.Uid || PrefabDtoReader.GetText(body,"PlatformToken")!=owner.PlatformToken || PrefabDtoReader.GetCount(body,"SaveSlot")!=copied.SaveSlot || PrefabDtoReader.GetText(body,"SourceContext")!=copied.ContextName) return new PrefabLayoutInfo[0]; if(!PrefabDtoReader.GetBool(RunPlanner("validate-archive",new Dictionary<string,object>{{"ArchiveJson",raw}}),"ArchiveVerified")) throw new InvalidDataException("The saved layout was not verified."); var payload=FullPayload(); var layout=source.BuildLayoutInfo(); layout.IncludedObjects=payload.ProposedPlacementObjects; layout.ExcludedObjects=payload.ExcludedObjects; layout.ProposedPlacementObjects=payload.ProposedPlacementObjects; layout.DeployableElectricalConnections=payload.WireObjects; layout.CompleteWiredAssemblyPreparedVerified=payload.CompleteWiredAssemblyPreparedVerified; layout.NativeLoaderPoseAuthorityVerified=payload.NativeLoaderPoseAuthorityVerified; ClosedTarget(); return new[]{layout}; } }
  public PrefabPlacementPreview PreviewPlacement(string snapshot, string layout, string destination, string anchor){
   lock(sync){
    // Layout tokens are the archive's SHA-256, not a GUID, so only the single stored archive can
    // be selected.
    RequireReady(); ValidateSnapshot(snapshot,destination); ClosedTarget(); if(layout!=PrefabLibraryReader.ArchiveSha256) throw new InvalidDataException("Immutable selected layout required.");
    AnchorRecord entry; if(!anchors.TryGetValue(anchor??"",out entry) || entry.BaseToken!=destination) throw new InvalidDataException("Choose the current destination anchor.");
    // The planner receives the raw archive, the derived payload JSON, the destination base's Index
    // and the anchor's saved Choice dictionary.
    var payload=FullPayload(); var plan=RunPlanner("wired-placement-plan",new Dictionary<string,object>{{"ArchiveJson",source.RawArchiveJson},{"DerivedJson",payload.RawDerivedPayloadJson},{"DestinationIndex",PrefabDtoReader.GetCount(bases[destination],"Index")},{"AnchorChoice",entry.Choice}});
    // ValidatePlan forces total = existing + appended, and the total is then capped by the budget.
    // For example, with budget 10000, 9990 existing objects and 20 appended ones give 10010 and
    // are rejected. Clearing placements first keeps only the newest preview valid.
    ValidatePlan(plan,payload); if(PrefabDtoReader.GetCount(plan,"ExpectedTotalObjects")>budget) throw new InvalidDataException("The placement exceeds the reviewed object budget."); string preview=NewToken(); placements.Clear(); placements.Add(preview,new PlacementRecord{LayoutToken=layout,BaseToken=destination,AnchorToken=anchor,Plan=plan,Payload=payload}); ClosedTarget();
    return new PrefabPlacementPreview{Token=preview,SnapshotToken=snapshotToken,LayoutToken=layout,DestinationBaseToken=destination,AnchorToken=anchor,ExistingObjects=PrefabDtoReader.GetCount(plan,"ExistingObjects"),AppendedObjects=payload.ProposedPlacementObjects,ExpectedTotalObjects=PrefabDtoReader.GetCount(plan,"ExpectedTotalObjects"),AppendedElectricalConnections=payload.WireObjects,StoredLayoutPayloadAndProvenanceVerified=true,DestinationAnchorOwnerContextAndRevisionVerified=true,FreshNewestPairAndClosedGuardVerified=true,ReviewedAppendOnlyBudgetVerified=true,CompleteWiredAssemblyPreparedVerified=true,NativeLoaderPoseAuthorityVerified=true};
   } }
  /// <summary>
  /// Only an exception thrown by writer.PlaceLayout finds held set, so only that case latches hold
  /// and reports RecoveryRequired. Every earlier failure reports RejectedWithoutWrite with
  /// NoWriteVerified true. A null request short-circuits before its flag is read, and the catch
  /// block guards its ids.
  /// </summary>
  public PrefabPlacementResult Place(PrefabPlacementRequest request){
   lock(sync){
    bool held=false;
    // ConsumeRequestId uses up the request id before any other check. A request rejected later still
    // burns its id and cannot be resent. Clearing placements before publication makes each preview
    // single-use.
    try{ RequireReady(); if(!SupportsGuardedPlacement) throw new InvalidOperationException("The reviewed paired-save writer is not available; no placement is applied."); if(request==null || !request.ExperimentalPilotAcknowledged) throw new InvalidDataException("Acknowledge the first reload/power test before placing."); ConsumeRequestId(request.RequestId); var entry=ValidPlacement(request); ClosedTarget(); var payload=FullPayload(); if(payload.DerivedPayloadFileSha256!=entry.Payload.DerivedPayloadFileSha256) throw new InvalidDataException("Prepared layout changed."); placements.Clear(); var publication=Publication(request,entry,payload); held=true; return writer.PlaceLayout(request,publication);
    }catch(Exception ex){ if(held) hold=true; return new PrefabPlacementResult{RequestId=request==null?null:request.RequestId,PreviewToken=request==null?null:request.PreviewToken,Outcome=held?PrefabPlacementOutcome.RecoveryRequired:PrefabPlacementOutcome.RejectedWithoutWrite,NoWriteVerified=!held,Message=ex.Message}; } } }
  /// <summary>
  /// Builds the writer's context. RawEnvelopeJson is the plan Envelope's "_ExactJson" value, and
  /// the lambda keeps the preview entry so the pair can be staged later from the same plan.
  /// </summary>
  CopiedPairContext Publication(PrefabPlacementRequest request, PlacementRecord entry, VerificationRecord derived){ return new CopiedPairContext{RequestId=request.RequestId,PreviewToken=request.PreviewToken,CharacterToken=characterToken,DestinationBaseToken=entry.BaseToken,AnchorToken=entry.AnchorToken,Target=target,RawFamily=raw,Owner=owner,Derived=derived,RawArchiveJson=source.RawArchiveJson,RawEnvelopeJson=PrefabDtoReader.GetOpaqueJson(PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(entry.Plan,"Envelope")),"_ExactJson"),RequireOriginalNewest=ClosedTarget,RequireOwnerAndUnrelatedFamily=OwnerAgain,RequireImmutablePayload=ValidatedPayload,PrepareCopiedPair=context=>PrepareCopiedPair(context,entry)}; }
  /// <summary>
  /// Stages the wired assembly into a new wired-stage folder from a revalidated copy of the
  /// original pair. The live pair and the payload proof are checked both before and after staging,
  /// and the folders and result are then stored on the context.
  /// </summary>
  WiredAssemblyResult PrepareCopiedPair(CopiedPairContext context, PlacementRecord entry){ ClosedTarget(); var payload=FullPayload(); string data=Stage("wired-stage"), root=WriteOriginal(target,data,true); var stage=backend.StageWiredAssembly(data,root,target.Name,target.Data,target.Metadata,owner,PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(entry.Plan,"Envelope")),source.RawArchiveJson,payload); Verified(data,stage,payload); ClosedTarget(); FullPayload(); context.RunDirectory=data; context.OriginalDirectory=root; context.Stage=stage; return stage; }
  /// <summary>
  /// Runs the same staging as a real placement against the current preview, but it does not consume
  /// a request id, clear placements or call the writer.
  /// </summary>
  internal WiredAssemblyResult SelfTestCopiedAppend(PrefabPlacementRequest request){ lock(sync){ RequireReady(); var entry=ValidPlacement(request); return PrepareCopiedPair(Publication(request,entry,FullPayload()),entry); } }
  /// <summary>
  /// The requestRoot parameter is the run folder, not the field. The stage must report exactly
  /// three proofs true and four flags false, match the payload's object and wire counts, live in
  /// &lt;run&gt;\staged, and its data and mf_ files there must hash to the reported values.
  /// </summary>
  void Verified(string requestRoot, WiredAssemblyResult stage, VerificationRecord payload){ if(stage==null || !stage.ExactCompleteAppendAndPairVerified || !stage.CompleteWiredAssemblyPreparedVerified || !stage.NativeLoaderPoseAuthorityVerified || stage.NativeSocketGraphVerified || stage.NativeReloadVerified || stage.PoweredGameplayVerified || stage.SourcePowerPolicyCopied || stage.AppendedObjects!=payload.ProposedPlacementObjects || stage.AppendedElectricalConnections!=payload.WireObjects || !string.Equals(Path.GetFullPath(stage.Directory??""),Path.Combine(requestRoot,"staged"),StringComparison.OrdinalIgnoreCase) || FileSnapshotReader.Read(Path.Combine(stage.Directory,target.Name),67108864).Hash!=stage.DataHash || FileSnapshotReader.Read(Path.Combine(stage.Directory,"mf_"+target.Name),1048576).Hash!=stage.MetadataHash) throw new InvalidDataException("Exact copied complete-assembly pair proof missing."); }
  /// <summary>
  /// Same flag pattern as Verified, plus AppendOnlyVerified must be true, LiveCommitEnabled must be
  /// false and the Envelope must be a dictionary. The plan's ExistingObjects is trusted only
  /// through the total = existing + appended check.
  /// </summary>
  static void ValidatePlan(Dictionary<string,object> plan, VerificationRecord payload){ if(!PrefabDtoReader.GetBool(plan,"AppendOnlyVerified") || !PrefabDtoReader.GetBool(plan,"CompleteWiredAssemblyPreparedVerified") || !PrefabDtoReader.GetBool(plan,"NativeLoaderPoseAuthorityVerified") || PrefabDtoReader.GetBool(plan,"NativeSocketGraphVerified") || PrefabDtoReader.GetBool(plan,"NativeReloadVerified") || PrefabDtoReader.GetBool(plan,"PoweredGameplayVerified") || PrefabDtoReader.GetBool(plan,"SourcePowerPolicyCopied") || PrefabDtoReader.GetBool(plan,"LiveCommitEnabled") || PrefabDtoReader.GetCount(plan,"AppendedObjects")!=payload.ProposedPlacementObjects || PrefabDtoReader.GetCount(plan,"AppendedElectricalConnections")!=payload.WireObjects || PrefabDtoReader.GetCount(plan,"ExpectedTotalObjects")!=PrefabDtoReader.GetCount(plan,"ExistingObjects")+payload.ProposedPlacementObjects) throw new InvalidDataException("Complete experimental append preparation differs."); PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(plan,"Envelope")); }
  /// <summary>
  /// Looks up the proof record by the archive hash on every call, so each step re-checks the probe
  /// instead of caching a result. The same four flags that the plan and stage checks require to be
  /// false are rejected here.
  /// </summary>
  VerificationRecord FullPayload(){ VerificationRecord record; if(!payloadProbe.TryLookup(PrefabLibraryReader.ArchiveSha256,out record) || record==null || !record.CompleteWiredAssemblyPreparedVerified || !record.NativeLoaderPoseAuthorityVerified || record.NativeSocketGraphVerified || record.NativeReloadVerified || record.PoweredGameplayVerified || record.SourcePowerPolicyCopied) throw new InvalidDataException("Complete captured assembly proof unavailable."); return record; }
  void ValidatedPayload(){ FullPayload(); }
  /// <summary>
  /// Always passes the current copy, the target's file snapshots, the owner, the target fingerprint
  /// and the budget. A null values argument becomes an empty dictionary.
  /// </summary>
  Dictionary<string,object> RunPlanner(string operation, Dictionary<string,object> values){ return ((IThemeKitService)backend).BuildPayload(operation,copied,target.Data,target.Metadata,owner,Fingerprint(target),budget,values ?? new Dictionary<string,object>()); }
  /// <summary>
  /// Re-runs the closed guard, confirms the same Steam identity, and requires a fresh scan of the
  /// save root to match the one taken in InspectCharacters.
  /// </summary>
  void ClosedAgain(){ CloseGuard(); identity.RequireIdentity(owner); SaveScanner.RequireSameSnapshot(raw,SaveScanner.Inspect(saveRoot)); }
  /// <summary>
  /// Unlike ClosedAgain, this compares the fresh scan through RequireExpectedAfterTransaction with
  /// the target's directory and name, instead of requiring an identical snapshot.
  /// </summary>
  void OwnerAgain(){ CloseGuard(); identity.RequireIdentity(owner); if(target==null || !SteamThemeIdentityProvider.BelongsTo(owner,target.Directory)) throw new InvalidDataException("Owned pair identity lost."); SaveScanner.RequireExpectedAfterTransaction(raw,SaveScanner.Inspect(saveRoot),target.Directory,target.Name); }
  /// <summary>
  /// Adds to ClosedAgain a check that the target belongs to the owner and that both live files
  /// still match the stored snapshots. The data file is read with 67108864 (64 MiB) and the mf_
  /// metadata file with 1048576 (1 MiB).
  /// </summary>
  void ClosedTarget(){ ClosedAgain(); if(target==null || !SteamThemeIdentityProvider.BelongsTo(owner,target.Directory)) throw new InvalidDataException("Newest target is not the correlated Steam account."); FileSnapshotReader.RequireUnchanged(target.Data,FileSnapshotReader.Read(Path.Combine(target.Directory,target.Name),67108864)); FileSnapshotReader.RequireUnchanged(target.Metadata,FileSnapshotReader.Read(Path.Combine(target.Directory,"mf_"+target.Name),1048576)); }
  /// <summary>
  /// The target parameter shadows the field. Snapshots are read only when missing and are then
  /// cached on the SaveEntry, so every later copy is checked against the first read. The closed
  /// guard runs between each step, and with revalidate the full target check runs before and after.
  /// Returns &lt;root&gt;\original.
  /// </summary>
  string WriteOriginal(SaveEntry target,string root,bool revalidate){ CloseGuard(); if(revalidate) ClosedTarget(); string original=Path.Combine(root,"original"); Directory.CreateDirectory(original); if(target.Data==null) target.Data=FileSnapshotReader.Read(Path.Combine(target.Directory,target.Name),67108864); if(target.Metadata==null) target.Metadata=FileSnapshotReader.Read(Path.Combine(target.Directory,"mf_"+target.Name),1048576); CloseGuard(); FileSnapshotReader.Copy(Path.Combine(target.Directory,target.Name),Path.Combine(original,target.Name),target.Data,67108864); CloseGuard(); FileSnapshotReader.Copy(Path.Combine(target.Directory,"mf_"+target.Name),Path.Combine(original,"mf_"+target.Name),target.Metadata,1048576); CloseGuard(); if(revalidate) ClosedTarget(); return original; }
  /// <summary>
  /// Each call makes a fresh folder named the given name, a hyphen and 32 hex digits, for example
  /// "bases-" followed by a new token. GuardedPath is given requestRoot as the base for that
  /// folder.
  /// </summary>
  string Stage(string name){ CloseGuard(); FileSnapshotReader.GuardedPath(requestRoot); Directory.CreateDirectory(requestRoot); var request=FileSnapshotReader.GuardedPath(Path.Combine(requestRoot,name+"-"+NewToken()),requestRoot); Directory.CreateDirectory(request); return request; }
  /// <summary>
  /// The preview must exist in placements, and the request's layout, base and anchor tokens must
  /// all equal the ones recorded at preview time.
  /// </summary>
  PlacementRecord ValidPlacement(PrefabPlacementRequest request){ ValidateSnapshot(request.SnapshotToken,request.DestinationBaseToken); PlacementRecord entry; if(!placements.TryGetValue(request.PreviewToken??"",out entry) || entry.LayoutToken!=request.LayoutToken || entry.BaseToken!=request.DestinationBaseToken || entry.AnchorToken!=request.AnchorToken) throw new InvalidDataException("Current complete placement preview required."); return entry; }
  void ValidateSnapshot(string snapshot,string destination){ if(snapshotToken==null || snapshot!=snapshotToken || !bases.ContainsKey(destination??"")) throw new InvalidDataException("Fresh owned base snapshot required."); }
  /// <summary>
  /// NewToken's format is exactly 32 lowercase hex digits, so an uppercase or hyphenated id fails.
  /// HashSet.Add returns false on a repeat, which rejects duplicates.
  /// </summary>
  void ConsumeRequestId(string requestId){ if(!Regex.IsMatch(requestId??"","^[a-f0-9]{32}$") || !consumed.Add(requestId)) throw new InvalidDataException("One new deliberate request required."); }
  /// <summary>
  /// Drops everything derived from a character choice but keeps raw, owner and the discovery
  /// tokens.
  /// </summary>
  void ClearSelection(){ target=null; copied=null; snapshotToken=characterToken=null; bases.Clear(); anchors.Clear(); placements.Clear(); }
  static string NewToken()=>Guid.NewGuid().ToString("N");
  /// <summary>
  /// Upper-casing the directory keeps case-only path differences from changing the fingerprint. The
  /// two hashes and write ticks tie it to both files' contents and times.
  /// </summary>
  static string Fingerprint(SaveEntry save)=>FileSnapshotReader.Hash(FileSnapshotReader.Encode(save.Directory.ToUpperInvariant()+"\n"+save.Name+"\n"+save.Data.Hash+"\n"+save.Metadata.Hash+"\n"+save.Data.WrittenUtc.Ticks+"\n"+save.Metadata.WrittenUtc.Ticks));
  /// <summary>
  /// Capture is fixed to never write. PreviewCapture always throws, and Capture always reports
  /// RejectedWithoutWrite, including for a null request.
  /// </summary>
  public PrefabCapturePreview PreviewCapture(string selectedLayout,string spec){ throw new InvalidOperationException("Prefab One is already captured; it is not recaptured or overwritten."); }
  public PrefabCaptureResult Capture(PrefabCaptureRequest request){ return new PrefabCaptureResult{RequestId=request==null?null:request.RequestId,PreviewToken=request==null?null:request.PreviewToken,Outcome=PrefabCaptureOutcome.RejectedWithoutWrite,NoWriteVerified=true,Message="Original library capture retained. No recapture performed."}; }
  /// <summary>
  /// Links an anchor token to its base token and to the saved Choice dictionary that
  /// PreviewPlacement passes to the planner.
  /// </summary>
  sealed class AnchorRecord { internal string BaseToken; internal Dictionary<string, object> Choice; }
  /// <summary>
  /// Holds one preview: the tokens it was made for, the validated plan, and the payload record
  /// whose file hash Place compares again.
  /// </summary>
  sealed class PlacementRecord { internal string LayoutToken, BaseToken, AnchorToken; internal Dictionary<string, object> Plan; internal VerificationRecord Payload; }
 }
}
