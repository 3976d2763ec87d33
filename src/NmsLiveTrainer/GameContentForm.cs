/*
 * Shows a local game content catalogue in a dark-themed window, lets the user filter it, inspect
 * one entry and copy its ID, and can replace the catalogue by rescanning installed files in the
 * background. The filter controls all call ApplyFilter, which asks the catalogue for a filtered
 * list. The virtual-mode grid reads its rows from that list, and the grid's selection drives the
 * details pane and the Copy ID button. A scan awaits the refresh service away from the UI thread,
 * then returns its result through DispatchUiAction. A generation counter lets Cancel, closing or
 * disposal discard a result that arrives late, and pending dispatch tasks are cancelled on
 * disposal so their awaiters finish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Globalization;

namespace NmsLiveTrainer {
 public sealed partial class GameContentForm : Form{
  private static readonly Color Canvas=Color.FromArgb(15,19,29),Surface=Color.FromArgb(24,30,43),Ink=Color.FromArgb(234,240,249),Muted=Color.FromArgb(164,180,202);
  /// <summary>
  /// True from the start of RunScanAsync until its UI step or CompleteScanGeneration resets it; it
  /// blocks a second concurrent scan and adds the "Scanning" prefix to the status line.
  /// </summary>
  public bool ScanInProgress{get;private set;}private readonly Action<string> copyText;
  private readonly IGameContentRefreshService refreshService;
  private readonly TextBox search,details;private readonly ComboBox kind;private readonly CheckBox corvetteOnly,newOnly;private readonly Label banner,status;private readonly DataGridView grid;private readonly Button copy;private readonly Button scan;private readonly Button cancel;private readonly ToolTip tips=new ToolTip();
  /// <summary>
  /// The grid's row i is filtered[i]. The loading flag keeps the filter-control handlers from
  /// calling ApplyFilter while a new catalogue is being swapped in.
  /// </summary>
  private IList<GameContentEntry> filtered=new List<GameContentEntry>();private GameContentCatalogue catalogue;private bool loading;
  private CancellationTokenSource scanCancellation;
  /// <summary>
  /// Incremented by each scan start and by each cancel or close. A scan applies its result only if
  /// the counter still equals the value it captured.
  /// </summary>
  private int scanGeneration;
  /// <summary>
  /// Tasks waiting for a posted UI callback. Entries are added from whatever thread calls
  /// DispatchUiAction and removed on the UI thread, so every access takes a lock on the list.
  /// </summary>
  private readonly List<TaskCompletionSource<bool>> pendingDispatches=new List<TaskCompletionSource<bool>>();
  public int VisibleEntryCount { get { return filtered.Count; } }
  public GameContentCatalogue Catalogue { get { return catalogue; } }
  public string SnapshotBannerText { get { return banner.Text; } }
  public string StatusText { get { return status.Text; } }
  /// <summary>
  /// Maps the grid's current row to an entry, giving null when no cell is current or the row index
  /// falls outside the filtered list.
  /// </summary>
  public GameContentEntry SelectedEntry{get{int row=grid.CurrentCell==null?-1:grid.CurrentCell.RowIndex;return row<0||row>=filtered.Count?null:filtered[row];}}
  public GameContentForm(string storedCataloguePath):this(storedCataloguePath,null){}
  public GameContentForm(string storedCataloguePath,IGameContentRefreshService service):this(GameContentCatalogue.Load(storedCataloguePath),service,ClipboardSetText){}
  /// <summary>
  /// A null refresh service is allowed and leaves the scan button disabled. The initial catalogue
  /// and the clipboard writer must not be null.
  /// </summary>
  internal GameContentForm(GameContentCatalogue initial,IGameContentRefreshService service,Action<string> clipboard){if(initial==null||clipboard==null)throw new ArgumentNullException("initial");catalogue=initial;copyText=clipboard;refreshService=service;Text="calrafen Sky - Game content";Name="GameContentBrowser";Font=new Font("Segoe UI",9);BackColor=Canvas;ForeColor=Ink;AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(1120,780);MinimumSize=new Size(960,680);StartPosition=FormStartPosition.CenterParent;
   // Six rows, top to bottom: header, snapshot banner, filter controls, the grid taking all
   // remaining height, the status line and the details footer.
   var main=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=6,BackColor=Canvas,Font=Font};main.RowStyles.Add(new RowStyle(SizeType.Absolute,52));main.RowStyles.Add(new RowStyle(SizeType.Absolute,84));main.RowStyles.Add(new RowStyle(SizeType.Absolute,50));main.RowStyles.Add(new RowStyle(SizeType.Percent,100));main.RowStyles.Add(new RowStyle(SizeType.Absolute,27));main.RowStyles.Add(new RowStyle(SizeType.Absolute,200));Controls.Add(main);
   var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1};header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,205));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,125));header.Controls.Add(new Label{Text="Game content",Font=new Font("Segoe UI",23,FontStyle.Bold),Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Ink},0,0);
   this.scan=Button("Scan installed game","ScanInstalledGameContent");this.scan.Enabled=refreshService!=null;this.scan.Margin=new Padding(0,4,12,7);this.scan.Click+=this.scan_Click;header.Controls.Add(this.scan,1,0);tips.SetToolTip(this.scan,"Read supported installed game tables in the background. Does not launch the game, grant items, or install a Steam update.");
   this.cancel=Button("Cancel scan","CancelGameContentScan");this.cancel.Enabled=false;this.cancel.Margin=new Padding(0,4,0,7);this.cancel.Click+=this.cancel_Click;header.Controls.Add(this.cancel,2,0);main.Controls.Add(header,0,0);
   banner=new Label{Name="ContentSnapshotBanner",Dock=DockStyle.Fill,Padding=new Padding(10,5,10,5),BackColor=Color.FromArgb(46,37,28),ForeColor=Color.FromArgb(248,215,151),TextAlign=ContentAlignment.MiddleLeft};main.Controls.Add(banner,0,1);
   // Each filter control calls ApplyFilter on change unless loading is set. The Added only box
   // stays disabled until ShowBanner finds verified additions, and the type list is owner-drawn so
   // it keeps the dark colours.
   var controls=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1};controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,140));controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));var searchPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new Padding(0,2,12,4)};searchPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,16));searchPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));searchPanel.Controls.Add(new Label{Text="SEARCH NAMES, IDS OR DESCRIPTIONS",Dock=DockStyle.Fill,ForeColor=Muted,Font=new Font("Segoe UI",8)},0,0);search=new TextBox{Name="SearchGameContent",Dock=DockStyle.Fill,MaxLength=512,Margin=new Padding(0,2,0,3),BackColor=Surface,ForeColor=Ink,AccessibleName="Search item names, IDs, descriptions or categories"};search.TextChanged+=search_TextChanged;searchPanel.Controls.Add(search,0,1);controls.Controls.Add(searchPanel,0,0);tips.SetToolTip(search,"Search names, exact item IDs, descriptions or categories. All search words must match.");kind=new ComboBox{Name="ContentKindFilter",DropDownStyle=ComboBoxStyle.DropDownList,DrawMode=DrawMode.OwnerDrawFixed,FlatStyle=FlatStyle.Flat,Dock=DockStyle.Fill,Margin=new Padding(0,11,12,9),BackColor=Surface,ForeColor=Ink};kind.Items.AddRange(new object[]{"All types","Product","Substance","Technology"});kind.SelectedIndex=0;kind.DrawItem+=kind_DrawItem;kind.SelectedIndexChanged+=kind_SelectedIndexChanged;controls.Controls.Add(kind,1,0);corvetteOnly=new CheckBox{Name="CorvettePartsOnly",Text="Corvette parts",Dock=DockStyle.Fill,ForeColor=Ink,AutoSize=true};corvetteOnly.CheckedChanged+=corvetteOnly_CheckedChanged;controls.Controls.Add(corvetteOnly,2,0);newOnly=new CheckBox{Name="NewContentOnly",Text="Added only",Dock=DockStyle.Fill,ForeColor=Muted,Enabled=false,AutoSize=true};newOnly.CheckedChanged+=newOnly_CheckedChanged;controls.Controls.Add(newOnly,3,0);tips.SetToolTip(newOnly,"Only item identities added since calrafen's saved baseline; this does not attribute every addition to Forsaken alone. Unavailable until verified additions exist.");main.Controls.Add(controls,0,2);
   // In virtual mode the grid stores no values; it has only a row count and asks CellValueNeeded
   // for each visible cell.
   grid=new DataGridView{Name="GameContentGrid",Dock=DockStyle.Fill,ReadOnly=true,VirtualMode=true,AutoGenerateColumns=false,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false,BackgroundColor=Surface,BorderStyle=BorderStyle.FixedSingle,EnableHeadersVisualStyles=false};
   grid.DefaultCellStyle.BackColor=Surface;grid.DefaultCellStyle.ForeColor=Ink;grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(43,68,95);grid.DefaultCellStyle.SelectionForeColor=Color.White;grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(31,42,58);grid.ColumnHeadersDefaultCellStyle.ForeColor=Ink;grid.GridColor=Color.FromArgb(44,55,72);
   // Sorting is turned off because a sorted grid would no longer match row i to filtered[i].
   grid.Columns.Add(new DataGridViewTextBoxColumn{Name="ContentName",HeaderText="Name",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,MinimumWidth=190});grid.Columns.Add(new DataGridViewTextBoxColumn{Name="ContentId",HeaderText="ID",Width=160});grid.Columns.Add(new DataGridViewTextBoxColumn{Name="ContentKind",HeaderText="Type",Width=100});grid.Columns.Add(new DataGridViewTextBoxColumn{Name="ContentCategory",HeaderText="Category",Width=150});grid.Columns.Add(new DataGridViewTextBoxColumn{Name="ContentAvailability",HeaderText="Availability",Width=150});foreach(DataGridViewColumn column in grid.Columns)column.SortMode=DataGridViewColumnSortMode.NotSortable;
   // Rows outside the filtered list are ignored. Columns 0 to 3 map to name, ID, type and
   // category, and any other column index shows availability.
   grid.CellValueNeeded+=delegate(object s,DataGridViewCellValueEventArgs e){if(e.RowIndex<0||e.RowIndex>=filtered.Count)return;var entry=filtered[e.RowIndex];e.Value=e.ColumnIndex==0?entry.Name:e.ColumnIndex==1?entry.CatalogueId:e.ColumnIndex==2?entry.ContentKind:e.ColumnIndex==3?entry.CategoryLabel:entry.Availability;};grid.SelectionChanged+=delegate{ShowDetails();};main.Controls.Add(grid,0,3);status=new Label{Name="GameContentStatus",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Muted};main.Controls.Add(status,0,4);
   // The Windows clipboard raises ExternalException when another process holds it, so that failure
   // only sets a retry message instead of escaping the click.
   var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,135));details=new TextBox{Name="GameContentDetails",Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,BackColor=Surface,ForeColor=Ink,BorderStyle=BorderStyle.FixedSingle};footer.Controls.Add(details,0,0);copy=Button("Copy ID","CopySelectedContentId");copy.Margin=new Padding(12,0,0,157);copy.Click+=delegate{try{CopySelectedId();}catch(System.Runtime.InteropServices.ExternalException){status.Text="The clipboard is busy. Try Copy ID again.";}};footer.Controls.Add(copy,1,0);main.Controls.Add(footer,0,5);
   // Both closing and disposal bump the scan generation so a scan that finishes afterwards changes
   // nothing. Disposal also cancels any UI dispatch still waiting.
   ShowBanner();ApplyFilter();FormClosing+=delegate{CompleteScanGeneration();};Disposed+=delegate{CompleteScanGeneration();DisposePendingDispatches();tips.Dispose();};
  }
  /// <summary>
  /// Shared factory for the flat, dark-themed buttons; only the text and control name differ
  /// between callers.
  /// </summary>
  private static Button Button(string text,string name){return new Button{Name=name,Text=text,Dock=DockStyle.Fill,FlatStyle=FlatStyle.Flat,BackColor=Surface,ForeColor=Ink,UseVisualStyleBackColor=false};}
  /// <summary>
  /// Picks one of three banner texts: an empty catalogue, a snapshot of kind "installed-baseline",
  /// or any other snapshot, which is treated as a scan result. It then syncs the Added only box
  /// with the catalogue.
  /// </summary>
  private void ShowBanner(){
   if(catalogue.Entries.Count==0){
    banner.Text="LOCAL CATALOGUE READY TO SCAN\r\nSelect Scan installed game to read item names, descriptions and IDs from your Steam installation.\r\nYour scan results are stored locally.";
   } else if(catalogue.SnapshotKind=="installed-baseline"){
    banner.Text="OLDER INSTALLED BASELINE - Steam build "+catalogue.InstalledBuildId+" | Indexed: "+catalogue.SnapshotDateLabel+"\r\nAt baseline capture: installed build "+catalogue.InstalledBuildId+"; initial target "+catalogue.TargetBuildId+". Forsaken additions were not verified. Scan for current data.\r\nRead-only catalogue. Scan installed game reads local files; it does not install Steam updates or change saves.";
   } else {
    banner.Text="INSTALLED FILE SCAN - Scanned build "+catalogue.InstalledBuildId+" | Initial target "+catalogue.TargetBuildId+" | Indexed: "+catalogue.SnapshotDateLabel+"\r\n"+catalogue.AddedSinceBaselineCount.ToString(CultureInfo.InvariantCulture)+" identities added since calrafen baseline "+catalogue.BaselineBuildId+". This is not a Forsaken-only attribution.\r\nRead-only catalogue. Build comparison alone does not establish release inclusion or absence. No item grants or save writes.";
   }
   newOnly.Enabled=catalogue.VerifiedUpdateAdditions;
  }
  /// <summary>
  /// Returns early if the grid, status label or catalogue is not yet set. Index 0 ("All types")
  /// passes a null type, so the type does not restrict the result. Setting RowCount before
  /// CurrentCell keeps row 0 valid. The counts use invariant N0 formatting, so 12345 shows as
  /// "12,345".
  /// </summary>
  internal void ApplyFilter(){if(grid==null||status==null||catalogue==null)return;string selected=kind.SelectedIndex<=0?null:Convert.ToString(kind.SelectedItem,CultureInfo.InvariantCulture);filtered=catalogue.Filter(search.Text,selected,corvetteOnly.Checked,newOnly.Checked);grid.RowCount=filtered.Count;grid.CurrentCell=filtered.Count==0?null:grid.Rows[0].Cells[0];status.Text=(ScanInProgress?"Scanning installed files... | ":string.Empty)+string.Format(CultureInfo.InvariantCulture,"{0:N0} shown / {1:N0} entries | {2:N0} Corvette parts | {3:N0} added since baseline | {4:N0} untranslated names shown as IDs",filtered.Count,catalogue.Entries.Count,catalogue.CorvettePartCount,catalogue.AddedSinceBaselineCount,catalogue.UnresolvedNameCount);ShowDetails();grid.Invalidate();}
  /// <summary>
  /// Called for every selection change, including during setup, so it checks that the details box
  /// and copy button exist. Copy ID is enabled only while an entry is selected. Zero-length icon,
  /// scene, key and category fields are shown as placeholder text.
  /// </summary>
  private void ShowDetails(){if(details==null||copy==null)return;var entry=SelectedEntry;copy.Enabled=entry!=null;if(entry==null){details.Text="Select an entry to inspect its source facts. Added labels are relative to the calrafen baseline and do not claim Forsaken-only attribution.";return;}StringBuilder b=new StringBuilder();b.AppendLine(entry.Name).AppendLine(entry.ContentKind+" | "+entry.CatalogueId+" | "+entry.Availability);b.AppendLine("Snapshot indexed: "+catalogue.SnapshotDateLabel+"; source build "+catalogue.InstalledBuildId);if(entry.IsNew)b.AppendLine("Added since the calrafen baseline; release-specific attribution has not been established.");if(!entry.NameResolved)b.AppendLine("No unambiguous English name was resolved. The exact game ID is shown.");b.AppendLine(entry.Description).AppendLine();b.AppendLine("Corvette category: "+(entry.CorvettePartCategory.Length==0?"None":entry.CorvettePartCategory));b.AppendLine("Structural placement: "+entry.BuildableInShipStructural+" | Decorative placement: "+entry.BuildableInShipDecorative);b.AppendLine("Icon resource: "+(entry.IconResource.Length==0?"Not recorded":entry.IconResource));b.AppendLine("Placement scene: "+(entry.PlacementScene.Length==0?"Not recorded":entry.PlacementScene));b.AppendLine("Name key: "+(entry.NameLocalizationKey.Length==0?"Not recorded":entry.NameLocalizationKey));b.AppendLine("Source tables: "+string.Join(", ",new List<string>(entry.SourceTables).ToArray()));b.AppendLine("Resource paths are references only; this browser does not load models or decode game icons.");details.Text=b.ToString();}
  /// <summary>
  /// Returns false and does nothing when no row is selected. Any exception from the clipboard
  /// writer reaches the caller; the Copy ID button catches only ExternalException.
  /// </summary>
  internal bool CopySelectedId(){var entry=SelectedEntry;if(entry==null)return false;copyText(entry.CatalogueId);status.Text="Copied ID: "+entry.CatalogueId+" ("+entry.ContentKind+"). No item was created.";return true;}
  /// <summary>
  /// Scans at most once at a time. The refresh runs without the UI context, and all UI changes
  /// happen inside applyResult, which is posted back to the UI thread.
  /// </summary>
  internal async Task RunScanAsync(){
   if(refreshService==null||ScanInProgress||IsDisposed)return;
   // Copied into a local so the UI step can tell whether Cancel, closing or disposal happened
   // after this scan began.
   scanGeneration++;int generation=scanGeneration;
   // Each scan gets its own cancellation source. Either the UI step or CompleteScanGeneration
   // disposes it and clears the field.
   scanCancellation=new CancellationTokenSource();CancellationToken token=scanCancellation.Token;
   ScanInProgress=true;scan.Enabled=false;cancel.Enabled=true;
   status.Text="Scanning installed game files in the background. Previous results remain available...";
   GameContentCatalogue replacement=null;Exception failure=null;bool wasCanceled=false;
   try{
    // ConfigureAwait(false) means the code after this await may run on a pool thread, which is why
    // the result goes through DispatchUiAction. A null result counts as a failure.
    replacement=await refreshService.RefreshAsync(token).ConfigureAwait(false);
    if(replacement==null)throw new InvalidDataException("The installed scan returned no verified catalogue.");
   }catch(OperationCanceledException){wasCanceled=true;}
   catch(Exception scanException){if(scanException is OutOfMemoryException)throw;failure=scanException;}
   Action applyResult=delegate{
    // Example: a scan captures generation 3 and the user presses Cancel, which makes it 4. When
    // the result arrives, 3 no longer matches 4, so nothing changes and the status set by Cancel
    // stays.
    if(IsDisposed||generation!=scanGeneration)return;
    try{
     if(wasCanceled||token.IsCancellationRequested)status.Text="Scan canceled. Previous catalogue kept.";
     else if(failure!=null)status.Text="Installed scan failed. Previous catalogue kept. "+SafeOperationStatus(failure);
     else{
      // With loading set, unchecking Added only below does not start a filter pass over a
      // half-updated view.
      loading=true;
      try{catalogue=replacement;if(!catalogue.VerifiedUpdateAdditions)newOnly.Checked=false;ShowBanner();}finally{loading=false;}
      // ScanInProgress is cleared first so the status ApplyFilter writes has no "Scanning" prefix;
      // the next line then puts the completion message in front of it.
      ScanInProgress=false;ApplyFilter();
      status.Text="Installed scan complete. "+status.Text;
     }
    }finally{
     // Runs even if applying the result throws, so the buttons always return to their idle state.
     ScanInProgress=false;scan.Enabled=refreshService!=null;cancel.Enabled=false;
     if(scanCancellation!=null){scanCancellation.Dispose();scanCancellation=null;}
    }
   };
   // A cancelled dispatch means the form was disposed before the result could be shown, so there
   // is nothing left to update.
   try{await DispatchUiAction(applyResult).ConfigureAwait(false);}catch(OperationCanceledException){}
  }
  /// <summary>
  /// Turns a scan failure into status text. Only a message from an IOException or
  /// InvalidOperationException is shown, and only when it is non-blank and at most 512 characters.
  /// Carriage returns and line feeds become spaces. Any other control character, such as a tab,
  /// gives the generic hint instead.
  /// </summary>
  private static string SafeOperationStatus(Exception failure)
  {
   if (failure is InvalidDataException)
    return "The returned data did not pass catalogue validation.";
   if ((failure is IOException || failure is InvalidOperationException)
    && !string.IsNullOrWhiteSpace(failure.Message)
    && failure.Message.Length <= 512)
   {
    string message=failure.Message.Replace('\r',' ').Replace('\n',' ');
    foreach (char item in message)
     if (char.IsControl(item))
      return "Check the local game installation and try again.";
    return message;
   }
   return "Check the local game installation and try again.";
  }
  /// <summary>
  /// Abandons the current scan. It bumps the generation so the result is ignored, cancels and
  /// disposes the token source, and resets the buttons. It runs for Cancel, FormClosing and
  /// Disposed, so control states are touched only while the form and buttons are still alive.
  /// </summary>
  private void CompleteScanGeneration(){
   scanGeneration++;
   if(scanCancellation!=null){
    scanCancellation.Cancel();
    scanCancellation.Dispose();
    scanCancellation=null;
   }
   ScanInProgress=false;
   if(!IsDisposed)
   {
    if(scan!=null&&!scan.IsDisposed)
     scan.Enabled=refreshService!=null;
    if(cancel!=null&&!cancel.IsDisposed)
     cancel.Enabled=false;
   }
  }
  /// <summary>
  /// Runs an action on the UI thread and returns a task for it. A disposed form gives an
  /// already-cancelled task. On the UI thread the action runs at once and any exception goes
  /// straight to the caller. From another thread the action is posted with BeginInvoke and its
  /// completion is tracked.
  /// </summary>
  private Task DispatchUiAction(Action action){
   if(IsDisposed||Disposing){
    var canceled=new TaskCompletionSource<bool>();
    canceled.SetCanceled();
    return canceled.Task;
   }
   if(!InvokeRequired){
    action();
    return Task.FromResult(true);
   }
   var completion=new TaskCompletionSource<bool>();
   // The completion is registered before posting so that a disposal happening before the callback
   // runs can still cancel it.
   lock(pendingDispatches)
    pendingDispatches.Add(completion);
   try{
    BeginInvoke(new Action(delegate{
     try{
      // Checked again because the form can be disposed between posting the callback and the
      // callback running.
      if(IsDisposed||Disposing)
       completion.TrySetCanceled();
      else{
       action();
       completion.TrySetResult(true);
      }
     }catch(Exception dispatchException){
      completion.TrySetException(dispatchException);
     }finally{
      lock(pendingDispatches)
       pendingDispatches.Remove(completion);
     }
    }));
   }catch(Exception beginInvokeException){
    lock(pendingDispatches)
     pendingDispatches.Remove(completion);
    // Control.BeginInvoke throws InvalidOperationException when the window handle is missing, so
    // that case counts as a cancellation and not a failure.
    if(beginInvokeException is InvalidOperationException)
     completion.TrySetCanceled();
    else
     completion.TrySetException(beginInvokeException);
   }
   return completion.Task;
  }
  /// <summary>
  /// Cancels every dispatch that never ran. TrySetCanceled leaves alone any completion that has
  /// already finished.
  /// </summary>
  private void DisposePendingDispatches(){
   lock(pendingDispatches){
    foreach(TaskCompletionSource<bool> completion in pendingDispatches)
     completion.TrySetCanceled();
    pendingDispatches.Clear();
   }
  }
  /// <summary>
  /// An async void event handler; RunScanAsync handles its own cancellation and failure reporting.
  /// </summary>
  private async void scan_Click(object sender,EventArgs eventArgs){await RunScanAsync();}
  /// <summary>
  /// Does not wait for the refresh service to stop. It cancels the token and orphans the scan, so a
  /// late result is dropped by the generation check.
  /// </summary>
  private void cancel_Click(object sender,EventArgs eventArgs){CompleteScanGeneration();status.Text="Scan canceled. Previous catalogue kept.";}
  private void search_TextChanged(object sender,EventArgs eventArgs){if(!loading)ApplyFilter();}
  /// <summary>
  /// Paints the dark background, then the item text. Index -1 is the closed box's display area,
  /// which shows the currently selected item.
  /// </summary>
  private void kind_DrawItem(object sender,DrawItemEventArgs eventArgs){using(var background=new SolidBrush(Surface))eventArgs.Graphics.FillRectangle(background,eventArgs.Bounds);int itemIndex=eventArgs.Index<0?kind.SelectedIndex:eventArgs.Index;if(itemIndex>=0&&itemIndex<kind.Items.Count)TextRenderer.DrawText(eventArgs.Graphics,Convert.ToString(kind.Items[itemIndex],CultureInfo.InvariantCulture),kind.Font,eventArgs.Bounds,Ink,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);eventArgs.DrawFocusRectangle();}
  private void kind_SelectedIndexChanged(object sender,EventArgs eventArgs){if(!loading)ApplyFilter();}
  private void corvetteOnly_CheckedChanged(object sender,EventArgs eventArgs){if(!loading)ApplyFilter();}
  private void newOnly_CheckedChanged(object sender,EventArgs eventArgs){if(!loading)ApplyFilter();}
  /// <summary>
  /// Default clipboard writer; tests can pass their own writer through the internal constructor.
  /// </summary>
  private static void ClipboardSetText(string value){System.Windows.Forms.Clipboard.SetText(value);}
 }
}
