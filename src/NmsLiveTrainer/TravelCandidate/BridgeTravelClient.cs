/*
 * Drives system travel through a runtime bridge, keeping the latest parsed snapshot, its
 * evaluation map and the runtime's suspend flag as shared state. Read refreshes all three and
 * attaches any unfinished journaled request. Evaluate, Reserve, TravelOnce and the validators work
 * from that cached state, so Read must run first. A trip goes Reserve (journal), TravelOnce
 * (journal claim, then POST), then ReadResult and CompleteAfterResume after arrival is proven. The
 * journal file lets a trip outlive the trainer without being resent.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NmsLiveTrainer.TravelCandidate {
 public sealed class BridgeTravelClient: ITravelClient, ITravelOriginVerifier, ITravelCompletionClient {
  private readonly AccountUnlockTransactions.IManifestDocument wire;
  /// <summary>
  /// Filled by ParseSnapshot through its out parameter and keyed "portalHex:galaxy".
  /// </summary>
  private Dictionary<string,TravelEvaluation> choices=new Dictionary<string,TravelEvaluation>();
  private readonly AccountUnlockTransactions.TravelRequestJournal journal;
  /// <summary>
  /// nativeSuspended is kept apart from the snapshot because the snapshot has no field for the
  /// runtime's suspendMutations flag.
  /// </summary>
  private TravelSnapshot latest;private bool nativeSuspended;
  /// <summary>
  /// Both public constructors store the journal as travel-request.json under the user's local
  /// application-data folder.
  /// </summary>
  public BridgeTravelClient(string appDirectory):this(new PrefabPlacement.ShipBridgeClient(appDirectory),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"calrafenSky","travel-request.json")){}
  public BridgeTravelClient(global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher sharedLauncher):this(new PrefabPlacement.ShipBridgeClient(sharedLauncher),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"calrafenSky","travel-request.json")){}
  internal BridgeTravelClient(AccountUnlockTransactions.IManifestDocument bridge,string journalPath){wire=bridge;journal=new AccountUnlockTransactions.TravelRequestJournal(journalPath);}
  /// <summary>
  /// False until Read has succeeded at least once.
  /// </summary>
  public bool SupportsVerifiedTravel{get{return latest!=null&&!latest.Disabled&&latest.SystemTravelVerified;}}
  public TravelSnapshot Read(){
   // The suspend flag is read from the raw reply before parsing, so it is updated even if
   // ParseSnapshot later throws.
   Dictionary<string,object> raw=wire.ReadTravelSnapshot();nativeSuspended=AccountUnlockTransactions.TravelResponseParser.GetFlag(raw,"suspendMutations");
   latest=AccountUnlockTransactions.TravelResponseParser.ParseSnapshot(raw,wire.ManifestHash,out choices);
   AccountUnlockTransactions.TravelRequestJournal.JournalEntry entry=journal.Load();
   // An unfinished journal entry from another process ID or start time throws instead of being
   // resent. One from the current game is attached as PendingRequest.
   if(entry!=null&&entry.Phase!="completed"){
    if(entry.Request.ProcessId!=latest.ProcessId||entry.Request.ProcessCreationTime!=latest.ProcessCreationTime)
     throw new InvalidOperationException("The previous trip belongs to an earlier game process. It will not be resent; trainer edits remain suspended for recovery.");
    latest.PendingRequest=entry.Request;
   }
   TravelValidation.Snapshot(latest);
   return latest;
  }
  /// <summary>
  /// Answers only for the session and scene tokens of the last Read; stale tokens force a new Read.
  /// </summary>
  public TravelEvaluation Evaluate(string session,string scene,string address,int galaxy){
   if(latest==null||latest.SessionToken!=session||latest.SceneToken!=scene)throw new InvalidOperationException("Read the current travel state again.");
   TravelAddress parsed;string reason;
   if(!TravelAddress.TryParse(address,out parsed,out reason))throw new InvalidDataException(reason);
   TravelEvaluation evaluation;
   // Unknown destinations get an ineligible evaluation with no capability token, so Reserve and
   // the origin check reject them.
   if(choices.TryGetValue(address+":"+galaxy,out evaluation))return evaluation;
   return new TravelEvaluation{SessionToken=session,SceneToken=scene,PortalHex=address,GalaxyIndex=galaxy,
    ArrivalMode="system",EffectivePlanetIndex=0,Eligible=false,Reason="This destination has not passed the native travel check."};
  }
  /// <summary>
  /// The origin is checked first, then the destination's capability token must equal the one issued
  /// in the last snapshot before the journal records the reservation.
  /// </summary>
  public void Reserve(TravelRequest request){
   ValidateOriginCurrent(request);
   TravelEvaluation evaluation=Evaluate(request.SessionToken,request.SceneToken,request.PortalHex,request.GalaxyIndex);
   if(!evaluation.Eligible||evaluation.CapabilityToken!=request.CapabilityToken)throw new InvalidOperationException("This destination is no longer eligible.");
   journal.Reserve(request);
  }
  /// <summary>
  /// Uses the cached snapshot without a new Read. The journal claim happens before the POST, so a
  /// crash after sending still leaves the request on record.
  /// </summary>
  public TravelResult TravelOnce(TravelRequest request){
   ValidateOriginCurrent(request);
   journal.Claim(request);
   Dictionary<string,object> body=new Dictionary<string,object>{{"requestId",request.RequestId},
    {"session",request.SessionToken},{"sceneToken",request.SceneToken},
    {"destinationToken",request.CapabilityToken},{"portalHex",request.PortalHex},
    {"galaxyIndex",request.GalaxyIndex},{"arrivalMode","system"}};
   return AccountUnlockTransactions.TravelResponseParser.ParseResult(wire.SendTrip(body),request);
  }
  /// <summary>
  /// Only the request currently in the journal can be queried, and its stored copy is used to check
  /// the reply.
  /// </summary>
  public TravelResult ReadResult(string requestId){
   AccountUnlockTransactions.TravelRequestJournal.JournalEntry entry=journal.Load();
   if(entry==null||entry.Request.RequestId!=requestId)throw new InvalidOperationException("The travel request is not in this trainer's journal.");
   return AccountUnlockTransactions.TravelResponseParser.ParseResult(wire.ReadTripResult(requestId),entry.Request);
  }
  /// <summary>
  /// The journal entry is completed only after SafeResume accepts the result's proof for this same
  /// request.
  /// </summary>
  public void CompleteAfterResume(TravelRequest request,TravelResult result){
   if(result==null||result.RequestId!=request.RequestId||!TravelValidation.SafeResume(request,result))
    throw new InvalidOperationException("The trip has no safe completion proof.");
   journal.Complete(request);
  }
  /// <summary>
  /// Both validators re-read the runtime so the checks use fresh state rather than the snapshot
  /// cached at reservation time.
  /// </summary>
  public void ValidateBeforeRestoration(TravelRequest request){Read();ValidateOriginCurrent(request);}
  public void ValidateAfterDisconnect(TravelRequest request){Read();ValidateOriginCurrent(request);}
  /// <summary>
  /// The loaded system must match the request's origin code. Its galaxy is compared with the
  /// destination galaxy because only same-galaxy travel is supported.
  /// </summary>
  private void ValidateOriginCurrent(TravelRequest request){
   TravelValidation.Request(request);
   if(latest==null||latest.Disabled||nativeSuspended||!latest.SceneReady||
    !latest.SystemTravelVerified||latest.MultiplayerActive||latest.ProcessId!=request.ProcessId||latest.ProcessCreationTime!=request.ProcessCreationTime||latest.SessionToken!=request.SessionToken||
    latest.SceneToken!=request.SceneToken||latest.Current==null||latest.Current.PortalHex!=request.Origin.PortalHex||
    latest.Current.GalaxyIndex!=request.GalaxyIndex)
     throw new InvalidOperationException("The loaded origin or native travel eligibility changed.");
   TravelEvaluation evaluation=Evaluate(request.SessionToken,request.SceneToken,request.PortalHex,request.GalaxyIndex);
   if(!evaluation.Eligible||evaluation.CapabilityToken!=request.CapabilityToken)throw new InvalidOperationException("The native flight or destination capability is no longer valid.");
  }
  /// <summary>
  /// Re-reads state and requires the proof to describe a fresh, natively verified load in the same
  /// process, session and scene, at the system now reported as current.
  /// </summary>
  public void ValidateResumeProof(TravelResumeProof proof){
   TravelSnapshot snapshot=Read();
   if(proof==null||proof.Loaded==null||!proof.FreshStableLoadedState||!proof.NativeLoadedSystemVerified||nativeSuspended||snapshot.Disabled||
    !snapshot.SceneReady||snapshot.Current==null||snapshot.ProcessId!=proof.ProcessId||snapshot.ProcessCreationTime!=proof.ProcessCreationTime||
    snapshot.SessionToken!=proof.SessionToken||snapshot.SceneToken!=proof.SceneToken||snapshot.Current.PortalHex!=proof.Loaded.PortalHex||
    snapshot.Current.GalaxyIndex!=proof.Loaded.GalaxyIndex)
     throw new InvalidOperationException("The arrival proof no longer matches the loaded native system.");
  }
  /// <summary>
  /// Succeeds only when the runtime reports the request as rejected and not invoked. The proof must
  /// show no transition, an unconsumed invocation and the saved origin, process and token digests.
  /// </summary>
  public TravelResumeProof VerifyUnchangedOriginWithoutInvocation(TravelSuspensionRecord record){
   TravelSnapshot snapshot=Read();Dictionary<string,object> raw=wire.ReadTripResult(record.RequestId);
   if(AccountUnlockTransactions.TravelResponseParser.GetText(raw,"id",32)!=record.RequestId||AccountUnlockTransactions.TravelResponseParser.GetText(raw,"status",32)!="rejected"||AccountUnlockTransactions.TravelResponseParser.GetFlag(raw,"invoked"))
    throw new InvalidOperationException("Native travel has not proven that this request was rejected before invocation.");
   TravelResumeProof proof=AccountUnlockTransactions.TravelResponseParser.ParseResumeProof(raw["resumeProof"]);
   if(proof==null||!proof.NativeInvocationNotConsumed||proof.TransitionObserved||proof.ProcessId!=record.ProcessId||proof.ProcessCreationTime!=record.ProcessCreationTime||
    proof.Loaded.GalaxyIndex!=record.GalaxyIndex||proof.Loaded.PortalHex!=record.OriginHex||Digest(proof.SessionToken)!=record.SessionDigest||
    Digest(proof.SceneToken)!=record.SceneDigest||snapshot.SessionToken!=proof.SessionToken||snapshot.SceneToken!=proof.SceneToken)
     throw new InvalidOperationException("The never-invoked proof no longer matches the saved origin.");
   // The full resume check runs last, after a second Read inside ValidateResumeProof.
   ValidateResumeProof(proof);return proof;
  }
  /// <summary>
  /// Produces lowercase 64-character hex of the UTF-8 SHA-256, comparable with the digests stored
  /// in a suspension record.
  /// </summary>
  private static string Digest(string value){using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();}
 }
}
