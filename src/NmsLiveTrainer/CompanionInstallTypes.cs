/*
 * Describes save targets, install results and install failures for companion additions, and keeps
 * a durable marker file that blocks a new addition while an earlier one's outcome is unresolved.
 * The marker's lifecycle runs in order: VerifyNoPendingMarker, CreateMarker, WriteMarkerFile, then
 * ReleaseMarker, which runs the caller's work and deletes the marker only after checking that it
 * is unchanged.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
namespace NmsLiveTrainer {
 public sealed class CompanionSaveTarget {
  public string SaveName { get;internal set; } public string SaveKind { get;internal set; }
  public string GameMode { get;internal set; } public DateTime SavedUtc { get;internal set; }
  public int SaveSlot { get;internal set; } public int EmptySlot { get;internal set; }
  public bool UnlocksSlot { get;internal set; } public string ContextName { get;internal set; }
  public string DataFileName { get;internal set; }
  internal string LiveDirectory; internal string SnapshotDirectory;
  internal string DataHash; internal string MetadataHash;
  internal DateTime DataCreatedUtc; internal DateTime DataWrittenUtc;
  internal DateTime MetadataCreatedUtc; internal DateTime MetadataWrittenUtc;
  internal CompanionSaveInstaller.SaveSnapshot AutomaticSnapshot;
  internal string AutomaticAccountLabel;
  /// <summary>
  /// An example of the output is "Slot 2 · Creative · Manual · &lt;local time&gt;": a blank
  /// SaveName falls back to GameMode, and the account label is appended only when it is non-empty.
  /// </summary>
  public override string ToString(){return String.Format(System.Globalization.CultureInfo.CurrentCulture,
   "Slot {0} · {1} · {2} · {3:g}",SaveSlot,String.IsNullOrWhiteSpace(SaveName)?GameMode:SaveName,SaveKind,SavedUtc.ToLocalTime())+(String.IsNullOrEmpty(AutomaticAccountLabel)?"":" · "+AutomaticAccountLabel);}
 }
 public sealed class CompanionInstallResult {
  public string BackupDirectory { get;internal set; } public string SaveLabel { get;internal set; }
  public int CompanionSlot { get;internal set; } internal string DesiredDataHash;
  internal string DesiredMetadataHash;
 }
 public sealed class CompanionInstallException:IOException {
  public string BackupDirectory { get; private set; }
  internal CompanionInstallException(string message,string backup,Exception e):base(message,e){BackupDirectory=backup;}
 }
 public sealed class CompanionSaveSelectionRequiredException:InvalidOperationException {
  public IList<CompanionSaveTarget> Choices { get; private set; }
  /// <summary>
  /// Choices are copied into a read-only list, so later edits to the caller's list do not show
  /// here.
  /// </summary>
  internal CompanionSaveSelectionRequiredException(string message,IList<CompanionSaveTarget> choices)
   :base(message){Choices=new List<CompanionSaveTarget>(choices).AsReadOnly();}
 }
}
namespace AccountUnlockTransactions {
 internal sealed class OutcomeMarkerStore {
  readonly string root;
  /// <summary>
  /// The root is resolved once, so the marker path does not follow later changes to the working
  /// directory.
  /// </summary>
  internal OutcomeMarkerStore(string path){root=Path.GetFullPath(path);}
  internal string MarkerPath{get{return Path.Combine(root,"pending-companion-install.json");}}
  internal void VerifyNoPendingMarker(){
   // Any entry at the marker path, whether a file or a directory, counts as pending; only a
   // missing file or folder lets the check pass.
   try{File.GetAttributes(MarkerPath);}
   catch(FileNotFoundException){return;}catch(DirectoryNotFoundException){return;}
   throw new NmsLiveTrainer.CompanionInstallException("A previous companion addition has an unresolved outcome. Do not resend it; review the saved request and backup first.",root,new IOException("Durable companion outcome marker exists."));
  }
  internal OutcomeMarker CreateMarker(byte[] bytes){
   // The digest is uppercase hex with no dashes, the same form ReleaseMarker recomputes for
   // comparison.
   using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())
    return new OutcomeMarker{Path=MarkerPath,Bytes=bytes,
     Digest=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","")};
  }
  internal void WriteMarkerFile(OutcomeMarker marker){
   VerifyNoPendingMarker();
   // CreateNew throws if the marker appears between the check and creation, so only one request
   // can own it.
   using(FileStream f=new FileStream(marker.Path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
    // Ownership is set before writing, so the request still owns a partially written marker.
    marker.Owned=true;
    f.Write(marker.Bytes,0,marker.Bytes.Length);
    f.Flush(true);
   }
  }
  internal void ReleaseMarker(OutcomeMarker marker,Action write){
   if(!marker.Owned)throw new IOException("This request never owned the outcome marker.");
   // The work runs before any check; if it throws, the marker stays on disk.
   write();
   if(!String.Equals(marker.Path,MarkerPath,StringComparison.OrdinalIgnoreCase))throw new IOException("Outcome owner changed.");
   // A linked marker is refused, and the content is re-hashed against the stored digest, so a
   // changed marker is left in place.
   if((File.GetAttributes(marker.Path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Outcome marker is linked.");
   using(FileStream f=new FileStream(marker.Path,FileMode.Open,FileAccess.Read,FileShare.Read))
   using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())
    if(BitConverter.ToString(sha.ComputeHash(f)).Replace("-","")!=marker.Digest)throw new IOException("Outcome marker changed; recovery must be reviewed.");
   File.Delete(marker.Path);
  }
  internal sealed class OutcomeMarker{internal string Path,Digest;internal byte[] Bytes;internal bool Owned;}
 }
}
