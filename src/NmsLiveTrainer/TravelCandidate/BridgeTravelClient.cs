using System;
using System.Collections.Generic;
using System.IO;

namespace NmsLiveTrainer.TravelCandidate {
 public sealed class BridgeTravelClient: ITravelClient, ITravelOriginVerifier, ITravelCompletionClient {
  private readonly AccountUnlockTransactions.IManifestDocument wire;
  private Dictionary<string,TravelEvaluation> choices=new Dictionary<string,TravelEvaluation>();
  private readonly AccountUnlockTransactions.TravelRequestJournal journal;
  private TravelSnapshot latest;private bool nativeSuspended;
  public BridgeTravelClient(string appDirectory):this(new PrefabPlacement.ShipBridgeClient(appDirectory),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"calrafenSky","travel-request.json")){}
  public BridgeTravelClient(global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher sharedLauncher):this(new PrefabPlacement.ShipBridgeClient(sharedLauncher),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"calrafenSky","travel-request.json")){}
  internal BridgeTravelClient(AccountUnlockTransactions.IManifestDocument bridge,string journalPath){wire=bridge;journal=new AccountUnlockTransactions.TravelRequestJournal(journalPath);}
  public bool SupportsVerifiedTravel{get{return latest!=null&&!latest.Disabled&&latest.SystemTravelVerified;}}
  public TravelSnapshot Read(){
   // suspendMutations is kept so every origin check refuses while the service reports suspended
   // mutations.
   Dictionary<string,object> raw=wire.ReadTravelSnapshot();nativeSuspended=AccountUnlockTransactions.TravelResponseParser.GetFlag(raw,"suspendMutations");
   latest=AccountUnlockTransactions.TravelResponseParser.ParseSnapshot(raw,wire.ManifestHash,out choices);
   AccountUnlockTransactions.TravelRequestJournal.JournalEntry jr=journal.Load();
   if(jr!=null&&jr.Phase!="completed"){
    // An unfinished entry from another process lifetime is never attached or resent. Read throws
    // and leaves the journal entry as it is.
    if(jr.Request.ProcessId!=latest.ProcessId||jr.Request.ProcessCreationTime!=latest.ProcessCreationTime)
     throw new InvalidOperationException("The previous trip belongs to an earlier game process. It will not be resent; trainer edits remain suspended for recovery.");
    latest.PendingRequest=jr.Request;
   }
   TravelValidation.Snapshot(latest);
   return latest;
  }
  public TravelEvaluation Evaluate(string session,string scene,string address,int galaxy){
   if(latest==null||latest.SessionToken!=session||latest.SceneToken!=scene)throw new InvalidOperationException("Read the current travel state again.");
   TravelAddress parsed;string why;
   if(!TravelAddress.TryParse(address,out parsed,out why))throw new InvalidDataException(why);
   TravelEvaluation c;
   // Keys use the same portal:galaxy form as ParseSnapshot. A destination the service did not list
   // comes back ineligible instead of throwing.
   if(choices.TryGetValue(address+":"+galaxy,out c))return c;
   return new TravelEvaluation{SessionToken=session,SceneToken=scene,PortalHex=address,GalaxyIndex=galaxy,
    ArrivalMode="system",EffectivePlanetIndex=0,Eligible=false,Reason="This destination has not passed the native travel check."};
  }
  public void Reserve(TravelRequest request){
   ValidateOriginCurrent(request);
   TravelEvaluation e=Evaluate(request.SessionToken,request.SceneToken,request.PortalHex,request.GalaxyIndex);
   // The capability token must equal the one issued in the latest snapshot. A request built from
   // an older read fails once a re-read changes the token.
   if(!e.Eligible||e.CapabilityToken!=request.CapabilityToken)throw new InvalidOperationException("This destination is no longer eligible.");
   journal.Reserve(request);
  }
  public TravelResult TravelOnce(TravelRequest request){
   ValidateOriginCurrent(request);
   // The journal claim comes before the POST. If the claim throws, nothing is sent.
   journal.Claim(request);
   Dictionary<string,object> body=new Dictionary<string,object>{{"requestId",request.RequestId},
    {"session",request.SessionToken},{"sceneToken",request.SceneToken},
    {"destinationToken",request.CapabilityToken},{"portalHex",request.PortalHex},
    {"galaxyIndex",request.GalaxyIndex},{"arrivalMode","system"}};
   return AccountUnlockTransactions.TravelResponseParser.ParseResult(wire.SendTrip(body),request);
  }
  public TravelResult ReadResult(string requestId){
   AccountUnlockTransactions.TravelRequestJournal.JournalEntry jr=journal.Load();
   // Only the request held in the journal can be queried.
   if(jr==null||jr.Request.RequestId!=requestId)throw new InvalidOperationException("The travel request is not in this trainer's journal.");
   return AccountUnlockTransactions.TravelResponseParser.ParseResult(wire.ReadTripResult(requestId),jr.Request);
  }
  public void CompleteAfterResume(TravelRequest request,TravelResult result){
   if(result==null||result.RequestId!=request.RequestId||!TravelValidation.SafeResume(request,result))
    throw new InvalidOperationException("The trip has no safe completion proof.");
   journal.Complete(request);
  }
  /// <summary>
  /// Both methods re-read the live state first, so the origin check never relies on an older
  /// snapshot.
  /// </summary>
  public void ValidateBeforeRestoration(TravelRequest request){Read();ValidateOriginCurrent(request);}
  public void ValidateAfterDisconnect(TravelRequest request){Read();ValidateOriginCurrent(request);}
  private void ValidateOriginCurrent(TravelRequest r){
   TravelValidation.Request(r);
   // The current galaxy must equal the destination galaxy, so only same-galaxy trips pass.
   if(latest==null||latest.Disabled||nativeSuspended||!latest.SceneReady||
    !latest.SystemTravelVerified||latest.MultiplayerActive||latest.ProcessId!=r.ProcessId||latest.ProcessCreationTime!=r.ProcessCreationTime||latest.SessionToken!=r.SessionToken||
    latest.SceneToken!=r.SceneToken||latest.Current==null||latest.Current.PortalHex!=r.Origin.PortalHex||
    latest.Current.GalaxyIndex!=r.GalaxyIndex)
     throw new InvalidOperationException("The loaded origin or native travel eligibility changed.");
   TravelEvaluation e=Evaluate(r.SessionToken,r.SceneToken,r.PortalHex,r.GalaxyIndex);
   if(!e.Eligible||e.CapabilityToken!=r.CapabilityToken)throw new InvalidOperationException("The native flight or destination capability is no longer valid.");
  }
  public void ValidateResumeProof(TravelResumeProof p){
   TravelSnapshot s=Read();
   if(p==null||p.Loaded==null||!p.FreshStableLoadedState||!p.NativeLoadedSystemVerified||nativeSuspended||s.Disabled||
    !s.SceneReady||s.Current==null||s.ProcessId!=p.ProcessId||s.ProcessCreationTime!=p.ProcessCreationTime||
    s.SessionToken!=p.SessionToken||s.SceneToken!=p.SceneToken||s.Current.PortalHex!=p.Loaded.PortalHex||
    s.Current.GalaxyIndex!=p.Loaded.GalaxyIndex)
     throw new InvalidOperationException("The arrival proof no longer matches the loaded native system.");
  }
  public TravelResumeProof VerifyUnchangedOriginWithoutInvocation(TravelSuspensionRecord record){
   TravelSnapshot s=Read();Dictionary<string,object> raw=wire.ReadTripResult(record.RequestId);
   // Only a rejected status with invoked false counts as proof that the trip never started.
   if(AccountUnlockTransactions.TravelResponseParser.GetText(raw,"id",32)!=record.RequestId||AccountUnlockTransactions.TravelResponseParser.GetText(raw,"status",32)!="rejected"||AccountUnlockTransactions.TravelResponseParser.GetFlag(raw,"invoked"))
    throw new InvalidOperationException("Native travel has not proven that this request was rejected before invocation.");
   TravelResumeProof p=AccountUnlockTransactions.TravelResponseParser.ParseResumeProof(raw["resumeProof"]);
   // The record holds only SHA-256 digests of the session and scene tokens. The proof's tokens
   // must hash to them and also match the fresh snapshot.
   if(p==null||!p.NativeInvocationNotConsumed||p.TransitionObserved||p.ProcessId!=record.ProcessId||p.ProcessCreationTime!=record.ProcessCreationTime||
    p.Loaded.GalaxyIndex!=record.GalaxyIndex||p.Loaded.PortalHex!=record.OriginHex||Digest(p.SessionToken)!=record.SessionDigest||
    Digest(p.SceneToken)!=record.SceneDigest||s.SessionToken!=p.SessionToken||s.SceneToken!=p.SceneToken)
     throw new InvalidOperationException("The never-invoked proof no longer matches the saved origin.");
   // This ends with the arrival-proof checks, which read the live state once more.
   ValidateResumeProof(p);return p;
  }
  /// <summary>
  /// The digest is lowercase hex without separators, 64 characters long. BitConverter's "AB-CD"
  /// form becomes "abcd".
  /// </summary>
  private static string Digest(string value){using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();}
 }
}
