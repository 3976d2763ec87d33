/*
 * Turns the runtime's deserialized JSON replies into typed travel snapshots, trip results and
 * arrival proofs, and rejects anything outside a narrow expected shape with InvalidDataException.
 * The small getters (AsTravelObject, GetText, GetInt, GetFlag, GetCreationTime) check one field
 * each and underpin every parse method. ParseSnapshot checks the build identity and native state,
 * builds the snapshot, and fills an evaluation map keyed "portalHex:galaxy" that the caller keeps
 * for later eligibility lookups. ParseResult maps a trip status to a TravelState and requires a
 * matching resume proof before it accepts terminal states; ParseResumeProof and
 * ParseLoadedLocation decode that proof's identity and loaded system.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AccountUnlockTransactions {
 internal static class TravelResponseParser {
 /// <summary>
 /// Any JSON value that is not an object, including null, an array or a scalar, is rejected here,
 /// so callers can index the returned map directly.
 /// </summary>
 internal static Dictionary<string,object> AsTravelObject(object value){Dictionary<string,object> map=value as Dictionary<string,object>;if(map==null)throw new InvalidDataException("Expected a travel object.");return map;}
 /// <summary>
 /// The field must be present, must be a string, and must pass the shared text check with the given
 /// maximum length, so a JSON null counts as invalid text.
 /// </summary>
 internal static string GetText(Dictionary<string,object> map,string key,int maxLength){object value;if(!map.TryGetValue(key,out value)||!(value is string)||!NmsLiveTrainer.TravelCandidate.TravelValidation.Text((string)value,maxLength,false))throw new InvalidDataException("Invalid travel text: "+key);return(string)value;}
 /// <summary>
 /// Accepts only a boxed int. A number that was deserialized as long or decimal fails here, even if
 /// its value would fit.
 /// </summary>
 internal static int GetInt(Dictionary<string,object> map,string key){object value;if(!map.TryGetValue(key,out value)||!(value is int))throw new InvalidDataException("Invalid travel integer: "+key);return(int)value;}
 internal static bool GetFlag(Dictionary<string,object> map,string key){object value;if(!map.TryGetValue(key,out value)||!(value is bool))throw new InvalidDataException("Invalid travel flag: "+key);return(bool)value;}
 /// <summary>
 /// Accepts int, long, decimal or double because the JSON reader can produce any of these for a
 /// number, then requires a finite value of at least 1 second; for example 0.5 or NaN throws.
 /// </summary>
 internal static double GetCreationTime(Dictionary<string,object> map){object value;if(!map.TryGetValue("processCreationTime",out value)||!(value is double)&&!(value is decimal)&&!(value is int)&&!(value is long))throw new InvalidDataException("Invalid game creation time.");double seconds=Convert.ToDouble(value,CultureInfo.InvariantCulture);if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<1)throw new InvalidDataException("Invalid game creation time.");return seconds;}
 /// <summary>
 /// The key is a five-element array of ints: galaxy, x, y, z and system index, in that order.
 /// </summary>
 internal static NmsLiveTrainer.TravelCandidate.TravelLocation ParseLoadedLocation(object key,string label){object[] parts=key as object[];if(parts==null||parts.Length!=5)throw new InvalidDataException("Invalid loaded native system key.");foreach(object part in parts)if(!(part is int))throw new InvalidDataException("Invalid loaded native coordinate.");
    int galaxy=(int)parts[0],x=(int)parts[1],y=(int)parts[2],z=(int)parts[3],system=(int)parts[4];
    // Accepted ranges are galaxy 0–255, x and z −2048–2047, y −128–127 and system 0–4095. The
    // label must also pass the 128-length text check.
    if(galaxy<0||galaxy>255||x<-2048||x>2047||y<-128||y>127||z<-2048||z>2047||system<0||system>4095||!NmsLiveTrainer.TravelCandidate.TravelValidation.Text(label,128,false))throw new InvalidDataException("Loaded native coordinates are outside their range.");
    // Negative coordinates are masked to two's-complement fields, giving a 12-digit code. For
    // example, system 1, y −1, z −2 and x 5 become "0"+"001"+"FF"+"FFE"+"005" = "0001FFFFE005".
    string portal="0"+system.ToString("X3")+(y&255).ToString("X2")+(z&4095).ToString("X3")+(x&4095).ToString("X3");
    // Galaxy 0 is labelled "Euclid"; any other index is shown one-based, so index 4 becomes
    // "Galaxy 5". The planet name is always empty because arrival is at system level.
    return new NmsLiveTrainer.TravelCandidate.TravelLocation{PortalHex=portal,GalaxyIndex=galaxy,GalaxyLabel=galaxy==0?"Euclid":"Galaxy "+(galaxy+1),SystemName=label,PlanetName=""};
   }
 internal static NmsLiveTrainer.TravelCandidate.TravelSnapshot ParseSnapshot(Dictionary<string,object> raw,string manifestHash,out Dictionary<string,NmsLiveTrainer.TravelCandidate.TravelEvaluation> evaluations){
   // The protocol version, the fixed executable hash and the caller's manifest hash must all match
   // before any other field is trusted. The manifest hash must also be a 64-digit hex token.
   if(GetInt(raw,"protocolVersion")!=1||GetText(raw,"exeSha256",64)!="13d5060d4efb9d2a6a6b1b349bc4257231056cc2a055df4bb15d816262cc3499"||
    GetText(raw,"releaseManifestSha256",64)!=manifestHash||!NmsLiveTrainer.TravelCandidate.TravelValidation.HexToken(manifestHash,64))
    throw new InvalidDataException("Unsupported travel build or runtime.");
   // The dictionary indexer throws KeyNotFoundException rather than InvalidDataException when
   // "capabilities", "pendingScene", "activeRequestId", "nativeCurrentSystemKey" or "destinations"
   // is missing. A key that is present with a null value passes through.
   Dictionary<string,object> capabilities=AsTravelObject(raw["capabilities"]);bool nativeVerified=GetFlag(raw,"nativeTravelVerified"),suspended=GetFlag(raw,"suspendMutations");
   string actualScene=GetText(raw,"actualScene",32);object pendingScene=raw["pendingScene"],activeRequest=raw["activeRequestId"];
   // A null pending scene or null active request means nothing is in progress. When present, each
   // must be a string that passes its own check; the active request must be a 32-digit hex token.
   if(pendingScene!=null&&(!(pendingScene is string)||!NmsLiveTrainer.TravelCandidate.TravelValidation.Text((string)pendingScene,32,true))||
    activeRequest!=null&&(!(activeRequest is string)||!NmsLiveTrainer.TravelCandidate.TravelValidation.HexToken((string)activeRequest,32)))
    throw new InvalidDataException("Invalid native pending-state identity.");
   // A ready flag is accepted only with the APPVIEW or AMBIENT scene and no pending scene.
   if(GetFlag(raw,"sceneReady"))
    if(!(actualScene=="APPVIEW"||actualScene=="AMBIENT")||pendingScene!=null)
     throw new InvalidDataException("Ready cannot describe a loading or pending native scene.");
   // Disabled is the inverse of nativeVerified, and SystemTravelVerified needs both nativeVerified
   // and the systemTravel capability. The other capability flags are copied unchanged, and Status
   // carries the runtime's disabled reason for ineligible destinations.
   NmsLiveTrainer.TravelCandidate.TravelSnapshot snapshot=new NmsLiveTrainer.TravelCandidate.TravelSnapshot{ProtocolVersion=1,ConversionMode="same-galaxy-system-travel",
    ExeSha256="13d5060d4efb9d2a6a6b1b349bc4257231056cc2a055df4bb15d816262cc3499",
    ReleaseManifestSha256=manifestHash,
    ProcessId=GetInt(raw,"processId"),ProcessCreationTime=GetCreationTime(raw),
    SessionToken=GetText(raw,"session",64),SceneToken=GetText(raw,"sceneToken",64),
    SceneReady=GetFlag(raw,"sceneReady"),Disabled=!nativeVerified,
    SystemTravelVerified=nativeVerified&&GetFlag(capabilities,"systemTravel"),SavedEndpointTravelVerified=GetFlag(capabilities,"savedEndpointTravel"),
    FleetTravelVerified=GetFlag(capabilities,"fleetTravel"),MultiplayerTravelVerified=GetFlag(capabilities,"multiplayerTravel"),
    MultiplayerActive=GetFlag(raw,"multiplayerActive"),Status=GetText(raw,"disabledReason",768)};
   // Current stays null when the runtime reports no loaded system; the label is only read when a
   // key is present.
   if(raw["nativeCurrentSystemKey"]!=null)snapshot.Current=ParseLoadedLocation(raw["nativeCurrentSystemKey"],GetText(raw,"currentSystemLabel",128));
   // currentGalaxyIndex is only required and compared when a current system was parsed.
   if(snapshot.Current!=null&&snapshot.Current.GalaxyIndex!=GetInt(raw,"currentGalaxyIndex"))throw new InvalidDataException("The native galaxy fields disagree.");
   evaluations=new Dictionary<string,NmsLiveTrainer.TravelCandidate.TravelEvaluation>();
   // An empty list is allowed and yields no evaluations; more than 100 entries rejects the whole
   // snapshot.
   object[] destinations=raw["destinations"] as object[];if(destinations==null||destinations.Length>100)throw new InvalidDataException("Invalid native destination list.");
    foreach(object item in destinations){Dictionary<string,object> entry=AsTravelObject(item);string portalHex=GetText(entry,"portalHex",12);int galaxy=GetInt(entry,"galaxyIndex");
     // Only one fixed portal code in galaxy 0 with system-level arrival is accepted. Any other
     // entry throws and discards the whole snapshot instead of being skipped. The code must also
     // survive a round trip through TravelAddress unchanged.
     NmsLiveTrainer.TravelCandidate.TravelAddress address;string why;if(!NmsLiveTrainer.TravelCandidate.TravelAddress.TryParse(portalHex,out address,out why)||address.Hex!=portalHex||galaxy!=0||portalHex!="2205D058AC1D"||GetInt(entry,"requestedPlanetIndex")!=address.RequestedPlanetIndex||GetInt(entry,"effectivePlanetIndex")!=0||GetText(entry,"arrivalMode",16)!="system")throw new InvalidDataException("This native destination is unsupported.");
    // A destination is eligible only when the entry and the snapshot both allow travel and nothing
    // is suspended or in flight. The scene must be ready, multiplayer inactive, and the
    // destination's existence verified.
    bool canTravel=GetFlag(entry,"canTravel")&&GetFlag(raw,"canTravel")&&!suspended&&activeRequest==null&&nativeVerified!=false&&snapshot.SystemTravelVerified&&snapshot.SceneReady&&!snapshot.MultiplayerActive&&GetFlag(entry,"destinationExistenceVerified");
    // The 64-digit capability token is mandatory only for eligible entries; ineligible ones may
    // carry any text that passes GetText.
    string capability=GetText(entry,"token",64);if(canTravel&&!NmsLiveTrainer.TravelCandidate.TravelValidation.HexToken(capability,64))throw new InvalidDataException("Missing native destination capability.");
    // For example, the accepted entry gets the key "2205D058AC1D:0", the same form
    // BridgeTravelClient.Evaluate builds for its lookup.
    string key=portalHex+":"+galaxy;if(evaluations.ContainsKey(key))throw new InvalidDataException("Duplicate native destination.");
    evaluations.Add(key,new NmsLiveTrainer.TravelCandidate.TravelEvaluation{SessionToken=snapshot.SessionToken,SceneToken=snapshot.SceneToken,PortalHex=portalHex,GalaxyIndex=galaxy,ArrivalMode="system",EffectivePlanetIndex=0,Eligible=canTravel,CapabilityToken=capability,Reason=canTravel?"Native system travel is ready.":snapshot.Status});
    // Only locally verified favorites that match an accepted native entry become visible
    // destinations on the snapshot.
    foreach(NmsLiveTrainer.TravelCandidate.TravelDestination favorite in NmsLiveTrainer.TravelCandidate.TravelFavorites.Verified())
     if(favorite.PortalHex==portalHex&&favorite.GalaxyIndex==galaxy)snapshot.Destinations.Add(favorite);}
   NmsLiveTrainer.TravelCandidate.TravelValidation.Snapshot(snapshot);return snapshot;}
 internal static NmsLiveTrainer.TravelCandidate.TravelResult ParseResult(Dictionary<string,object> raw,NmsLiveTrainer.TravelCandidate.TravelRequest request){
   // A reply for a different request ID is refused before its status is read.
   string id=GetText(raw,"id",32);if(id!=request.RequestId)throw new InvalidDataException("Travel reply belongs to another request.");
   string status=GetText(raw,"status",32);bool invoked=GetFlag(raw,"invoked");NmsLiveTrainer.TravelCandidate.TravelState state;
   // An invoked trip reported as "rejected" throws; "uncertain" and "destinationMismatch" both map
   // to Uncertain, and any other status throws.
   switch(status){case"queued":state=NmsLiveTrainer.TravelCandidate.TravelState.Queued;break;case"warping":state=NmsLiveTrainer.TravelCandidate.TravelState.Warping;break;case"loading":state=NmsLiveTrainer.TravelCandidate.TravelState.Loading;break;case"arrived":state=NmsLiveTrainer.TravelCandidate.TravelState.Arrived;break;case"rejected":if(invoked)throw new InvalidDataException("An invoked trip cannot be rejected before invocation.");state=NmsLiveTrainer.TravelCandidate.TravelState.RejectedBeforeInvocation;break;case"uncertain":case"destinationMismatch":state=NmsLiveTrainer.TravelCandidate.TravelState.Uncertain;break;default:throw new InvalidDataException("Unknown native travel state.");}
   // ResumeProof must be assigned before the checks below, because SafeResume reads it from the
   // result.
   NmsLiveTrainer.TravelCandidate.TravelResult result=new NmsLiveTrainer.TravelCandidate.TravelResult{RequestId=id,State=state,Detail=GetText(raw,"detail",768)};object proof;if(raw.TryGetValue("resumeProof",out proof)&&proof!=null)result.ResumeProof=ParseResumeProof(proof);
   if(state==NmsLiveTrainer.TravelCandidate.TravelState.Arrived&&GetFlag(raw,"suspendMutations"))throw new InvalidDataException("Native travel is still suspended and cannot claim completion.");
   // Arrived requires both an invoked trip and a proof that SafeResume accepts. A pre-invocation
   // rejection needs a matching proof only when one was supplied. Queued, warping, loading and
   // uncertain results pass without a proof.
   if((state==NmsLiveTrainer.TravelCandidate.TravelState.Arrived&&(!invoked||!NmsLiveTrainer.TravelCandidate.TravelValidation.SafeResume(request,result)))||(state==NmsLiveTrainer.TravelCandidate.TravelState.RejectedBeforeInvocation&&result.ResumeProof!=null&&!NmsLiveTrainer.TravelCandidate.TravelValidation.SafeResume(request,result)))
    throw new InvalidDataException("Native terminal travel state has no matching proof.");
   return result;}
 /// <summary>
 /// Returns null for a null proof so optional proofs can be passed straight through. A missing
 /// "loadedSystemKey" key throws KeyNotFoundException.
 /// </summary>
 internal static NmsLiveTrainer.TravelCandidate.TravelResumeProof ParseResumeProof(object value){if(value==null)return null;Dictionary<string,object> map=AsTravelObject(value);NmsLiveTrainer.TravelCandidate.TravelResumeProof proof=new NmsLiveTrainer.TravelCandidate.TravelResumeProof{ProcessId=GetInt(map,"processId"),ProcessCreationTime=GetCreationTime(map),SessionToken=GetText(map,"sessionToken",64),
    SceneToken=GetText(map,"sceneToken",64),
    FreshStableLoadedState=GetFlag(map,"freshStableLoadedState"),NativeLoadedSystemVerified=GetFlag(map,"nativeLoadedSystemVerified"),
    TransitionObserved=GetFlag(map,"transitionObserved"),NativeInvocationNotConsumed=GetFlag(map,"nativeInvocationNotConsumed"),
    Loaded=ParseLoadedLocation(map["loadedSystemKey"],GetText(map,"loadedSystemLabel",128))};
    // The process ID must be positive and both tokens must be 64-digit hex before the proof is
    // returned.
    if(proof.ProcessId<=0||!NmsLiveTrainer.TravelCandidate.TravelValidation.HexToken(proof.SessionToken,64)||!NmsLiveTrainer.TravelCandidate.TravelValidation.HexToken(proof.SceneToken,64))throw new InvalidDataException("Invalid native completion identity.");return proof;}
 }
}
