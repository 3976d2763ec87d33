/*
 * Connects to the local resident runtime's travel service. The endpoint file and the live process
 * are checked on each snapshot read. ReadTravelSnapshot must run first: it finds the endpoint
 * file, binds it to the running game process and checks protocol versions. It then keeps the URL,
 * bearer token and process record that Send needs. Before every HTTP request, Send checks again
 * that the same game process is still running. Replies are size-capped, parsed as a JSON object,
 * and non-success replies become exceptions carrying the service's error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using NmsLiveTrainer.WorkshopCandidate;
using NmsLiveTrainer.TravelCandidate;

// Narrow client for the version 3 resident runtime's direct travel contract.
namespace PrefabPlacement {
 internal sealed class ShipBridgeClient:AccountUnlockTransactions.IManifestDocument{
  /// <summary>
  /// The fixed manifest hash is given to endpoint validation here, and BridgeTravelClient passes it
  /// to the snapshot parser.
  /// </summary>
  public string ManifestHash{get{return"291bef63b57fe50aecd8f81eb5b5eed8fbad03b0553b3ad6ecffad252d5490c8";}}
 private readonly ShipRuntimeLauncher launcher;
 private readonly string endpointPath;
 private Uri url;private string token;
 private WorkshopGameProcess game;
 internal ShipBridgeClient(string appDirectory):this(new ShipRuntimeLauncher(appDirectory)){}
 internal ShipBridgeClient(ShipRuntimeLauncher sharedLauncher){
  if(sharedLauncher==null)throw new ArgumentNullException("sharedLauncher");
  launcher=sharedLauncher;
  endpointPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"calrafenSky","shipbridge-endpoint.json");
 }
 public Dictionary<string,object> ReadTravelSnapshot(){
  launcher.EnsureAvailable();
  // The endpoint file is read with a limit of 8192 and must name the game's pid.
  Dictionary<string,object> endpoint=global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher.ReadPrivateJsonFile(endpointPath,8192);
  game=global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeEnvironment.ReadWorkshopProcess(global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher.ReadRequiredInt(endpoint,"pid"));
  global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher.ValidateEndpoint(endpoint,game,ManifestHash);
  // The shared runtime must speak protocol 3 and travel protocol 1; otherwise no URL or token is
  // stored.
  if(global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher.ReadRequiredInt(endpoint,"protocolVersion")!=3)throw new InvalidDataException("Live travel requires the reviewed version 3 shared runtime.");
  if(global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher.ReadRequiredInt(endpoint,"travelProtocolVersion")!=1)throw new InvalidDataException("This resident runtime does not support live travel. Close the game naturally to switch runtimes.");
  url=new Uri(global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher.ReadRequiredString(endpoint,"url"));
  token=global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher.ReadRequiredString(endpoint,"token");
  // The snapshot is fetched with the just-stored URL and token, then tied to the same process
  // lifetime.
  Dictionary<string,object> snapshot=Send("GET","/travel/snapshot",null);
  VerifySnapshotLifetime(snapshot,endpoint,game);
  return snapshot;
 }

 /// <summary>
 /// The snapshot's pid must match the process. Its creation time must equal the endpoint's exactly
 /// and lie within 0.002 seconds of the OS start time. For example, 1000.0010 against 1000.0005
 /// differs by 0.0005 and passes.
 /// </summary>
 internal static void VerifySnapshotLifetime(Dictionary<string,object> snapshot,Dictionary<string,object> endpoint,WorkshopGameProcess process){
  double created=global::AccountUnlockTransactions.TravelResponseParser.GetCreationTime(snapshot);
  if(global::AccountUnlockTransactions.TravelResponseParser.GetInt(snapshot,"processId")!=process.Pid ||created!=global::AccountUnlockTransactions.TravelResponseParser.GetCreationTime(endpoint) ||Math.Abs(created-global::NmsLiveTrainer.WorkshopCandidate.ShipRuntimeLauncher.GetProcessStartUnixSeconds(process))>.002)
   throw new InvalidDataException("The travel snapshot belongs to a different game process lifetime.");
 }

 public Dictionary<string,object> SendTrip(Dictionary<string,object> body){
  return Send("POST","/travel/system",body);
 }

 public Dictionary<string,object> ReadTripResult(string requestId){
  // Only a 32-digit hex ID reaches the URL path.
  if(!global::NmsLiveTrainer.TravelCandidate.TravelValidation.HexToken(requestId,32))throw new InvalidDataException("Invalid travel request ID.");
  return Send("GET","/travel/result/"+requestId,null);
 }

 private Dictionary<string,object> Send(string method,string path,Dictionary<string,object> body){
  if(game==null||url==null)throw new InvalidOperationException("Read the travel service first.");
  // Process.GetProcessById throws ArgumentException if the pid no longer exists. A live process
  // must still be named NMS with the recorded start time, so a reused pid is refused.
  using(Process process=Process.GetProcessById(game.Pid)){
   if(process.HasExited||process.ProcessName!="NMS"||process.StartTime.ToUniversalTime().Ticks!=game.StartedTicks)
    throw new InvalidOperationException("The game process has ended or changed. Travel will not be replayed.");
  }
  HttpWebRequest request=(HttpWebRequest)WebRequest.Create(new Uri(url,path));
  // The proxy is bypassed and redirects disabled, so only the stored local URL is contacted.
  // Timeouts are three seconds, and each call uses a fresh connection.
  request.Method=method;request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=3000;request.ReadWriteTimeout=3000;request.KeepAlive=false;
  request.Headers["Authorization"]="Bearer "+token;
  request.Accept="application/json";
  if(body!=null){
   // The body is serialized as UTF-8 without a byte-order mark; invalid characters throw. A
   // payload over 4096 bytes is refused before anything is sent.
   byte[] payload=new UTF8Encoding(false,true).GetBytes(new JavaScriptSerializer().Serialize(body));
   if(payload.Length>4096)throw new InvalidDataException("Travel request exceeds its size limit.");
   request.ContentType="application/json";request.ContentLength=payload.Length;
   using(Stream requestStream=request.GetRequestStream())requestStream.Write(payload,0,payload.Length);
  }
  try{
   using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){
    // Only 200 and 202 are accepted; other success codes such as 204 throw.
    if(response.StatusCode!=HttpStatusCode.OK&&response.StatusCode!=HttpStatusCode.Accepted)throw new InvalidDataException("Unexpected travel response.");
    return ReadResponse(response);
   }
  }catch(WebException failure){
   HttpWebResponse errorResponse=failure.Response as HttpWebResponse;
   // With no response it is unknown whether the trip reached the runtime, so the caller is told to
   // check status instead of retrying.
   if(errorResponse==null)throw new InvalidOperationException("The travel reply was not received. Check status; do not resend.",failure);
   using(errorResponse){
    Dictionary<string,object> error=ReadResponse(errorResponse);
    // The service's "error" text, capped at 768 characters, becomes the message; otherwise a
    // generic rejection is reported.
    throw new InvalidOperationException(error.ContainsKey("error")?global::AccountUnlockTransactions.TravelResponseParser.GetText(error,"error",768):"The travel service rejected the request.");
   }
  }
 }

 private static Dictionary<string,object> ReadResponse(HttpWebResponse response){
  // A declared length over 64 KiB is refused up front. An unknown length is reported as −1 and
  // passes, so the read loop enforces the same cap.
  if(response.ContentLength>65536L)throw new InvalidDataException("Travel response exceeds its size limit.");
  using(Stream input=response.GetResponseStream())using(MemoryStream buffer=new MemoryStream()){
   byte[] chunk=new byte[4096];int read;
   while((read=input.Read(chunk,0,chunk.Length))>0){if(buffer.Length+read>65536L)throw new InvalidDataException("Travel response exceeds its size limit.");buffer.Write(chunk,0,read);}
   // JavaScriptSerializer returns objects as Dictionary<string,object> and arrays as object[], the
   // shapes the parser's casts expect. The recursion limit is 16, and the top level must be an
   // object.
   return global::AccountUnlockTransactions.TravelResponseParser.AsTravelObject(new JavaScriptSerializer{MaxJsonLength=65536,RecursionLimit=16}.DeserializeObject(new UTF8Encoding(false,true).GetString(buffer.ToArray())));
  }
 }
}
}
