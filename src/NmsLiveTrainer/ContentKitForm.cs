/*
 * A Windows Forms dialog lets the user check items from the service's verified list, pick a saved
 * character and a cargo inventory, ask the service for a preview, and then apply that preview.
 * Every service call goes through Work, which runs it on a pool thread, holds the busy flag, and
 * hands the result back to the UI thread through Marshal. The preview field is the only input
 * Apply can act on, and any change to the checked items, character or cargo clears it. Buttons
 * recomputes every enabled state from busy, the checked ids, the chosen inventory and which
 * optional interfaces the service implements. Closing is refused while busy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NmsLiveTrainer {
public sealed class ContentKitForm : Form {
    private readonly IContentKitService service;
    private readonly TextBox search = new TextBox();
    private readonly CheckedListBox products = new CheckedListBox();
    private readonly ComboBox characters = new ComboBox();
    private readonly ComboBox cargo = new ComboBox();
    private readonly Button inspect = new Button(), check = new Button(), recipes = new Button(), specials = new Button(), weapons = new Button(), apply = new Button();
    private readonly Label counts = new Label();
    private readonly TextBox status = new TextBox();
    /// <summary>
    /// Ids of checked items, kept apart from the list so that items hidden by the search filter
    /// stay chosen and are checked again when Render shows them.
    /// </summary>
    private readonly HashSet<string> selected = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Result of the last check action; apply consumes it, and Clear or a failed Work drops it.
    /// </summary>
    private ContentKitPreview preview;
    /// <summary>
    /// busy is true while Work runs a service call; binding is true while Render refills the list,
    /// so the ItemCheck handler ignores those events.
    /// </summary>
    private bool busy, binding;

    public ContentKitForm(string appDirectory) : this(new ContentKitService(appDirectory)) {}
    public ContentKitForm(IContentKitService service) {
        if (service == null) throw new ArgumentNullException("service");
        this.service = service;
        Text = "calrafen Sky · Add verified items";
        ClientSize = new Size(1000, 730);
        MinimumSize = new Size(1000, 700);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(14, 18, 28);
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 10);
        foreach (Control c in new Control[] { search, characters, cargo }) { c.BackColor = Color.FromArgb(21, 29, 43); c.ForeColor = Color.Gainsboro; }
        StyleComboBox(characters); StyleComboBox(cargo);
        foreach (Button b in new[] { inspect, check, recipes, specials, weapons, apply }) { b.FlatStyle = FlatStyle.Flat; b.BackColor = Color.FromArgb(21, 29, 43); b.ForeColor = Color.Gainsboro; }
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 8 };
        // A height of 0 marks the one percent row, the product list, which takes all space left
        // after the fixed rows: heading 76, then 34 each for character, cargo and search, then 30
        // for counts, 56 for actions and 118 for status.
        foreach (int h in new[] { 76, 34, 34, 34, 0, 30, 56, 118 }) root.RowStyles.Add(h == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, h));
        Controls.Add(root);
        root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Add verified Forsaken products · or learn the three gravitational building recipes\r\nItems use vacant cargo slots in your character’s newest save. Recipe learning is a separate action. Existing items, slots and knowledge are preserved. Save and close No Man’s Sky and NomNom before inspecting." }, 0, 0);
        TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        inspect.Text = "Inspect saved characters"; inspect.Dock = DockStyle.Fill; characters.Dock = DockStyle.Fill; characters.DropDownStyle = ComboBoxStyle.DropDownList;
        top.Controls.Add(inspect, 0, 0); top.Controls.Add(characters, 1, 0); root.Controls.Add(top, 0, 1);
        TableLayoutPanel target = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        target.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235)); target.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        target.Controls.Add(new Label { Text = "Cargo destination", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
        cargo.Dock = DockStyle.Fill; cargo.DropDownStyle = ComboBoxStyle.DropDownList; target.Controls.Add(cargo, 1, 0); root.Controls.Add(target, 0, 2);
        TableLayoutPanel searchRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80)); searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        searchRow.Controls.Add(new Label { Text = "Search", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
        search.Dock = DockStyle.Fill; searchRow.Controls.Add(search, 1, 0); root.Controls.Add(searchRow, 0, 3);
        products.Dock = DockStyle.Fill; products.CheckOnClick = true; products.HorizontalScrollbar = true; products.BackColor = Color.FromArgb(21, 29, 43); products.ForeColor = Color.Gainsboro; root.Controls.Add(products, 0, 4);
        counts.Dock = DockStyle.Fill; root.Controls.Add(counts, 0, 5);
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        check.Text = "Check selected items"; check.Size = new Size(185, 34); recipes.Text = "Check gravity recipes"; recipes.Size = new Size(195, 34); specials.Text = "Check Larva Tank"; specials.Size = new Size(150, 34); weapons.Text = "Larva Cannon…"; weapons.Size = new Size(155, 34); apply.Text = "Add selected · one each"; apply.Size = new Size(210, 34); apply.Enabled = false;
        actions.Controls.Add(check); actions.Controls.Add(recipes); actions.Controls.Add(specials); actions.Controls.Add(weapons); actions.Controls.Add(apply); root.Controls.Add(actions, 0, 6);
        status.Multiline = true; status.ReadOnly = true; status.ScrollBars = ScrollBars.Vertical; status.Dock = DockStyle.Fill; status.BackColor = Color.FromArgb(21, 29, 43); status.ForeColor = Color.Gainsboro;
        status.Text = "Choose items, inspect your saved characters, and select cargo. Each selected item occupies one vacant unlocked slot (maximum 120 per request). Gravity recipes use the separate recipe check. Cosmetic rewards use the separate account unlock action. In-game use and placement still need testing.";
        root.Controls.Add(status, 0, 7);
        // Refills the character list from the inspection result; a single character is selected at
        // once, which raises SelectedIndexChanged and fills the cargo list.
        inspect.Click += async delegate { await Work(delegate { return service.InspectCharacters(); }, delegate(object value) {
            characters.Items.Clear();
            foreach (ContentKitCharacter c in (IList<ContentKitCharacter>)value) characters.Items.Add(c);
            status.Text = "Select the character and cargo destination. Only its newest save version is eligible.";
            if (characters.Items.Count == 1) characters.SelectedIndex = 0;
        }); };
        check.Click += async delegate {
            // Character and inventory are read here on the UI thread, because the work delegate
            // runs on a pool thread and must not touch controls.
            ContentKitCharacter character = characters.SelectedItem as ContentKitCharacter; ContentKitInventory inventory = cargo.SelectedItem as ContentKitInventory;
            // Ordinal sorting gives the request a fixed id order regardless of HashSet order, and
            // Clear drops any earlier preview before the new check starts.
            string[] ids = selected.OrderBy(delegate(string x){ return x; }, StringComparer.Ordinal).ToArray(); Clear();
            await Work(delegate { return service.Preview(character, inventory, ids); }, delegate(object value) { preview = (ContentKitPreview)value; status.Text = preview.Summary; });
        };
        recipes.Click += async delegate {
            // Returns quietly when the service lacks the recipe interface; Buttons keeps this
            // button disabled in that case as well.
            IContentRecipeService recipeService = service as IContentRecipeService; if (recipeService == null) return; ContentKitCharacter character = characters.SelectedItem as ContentKitCharacter;
            await Work(delegate { return recipeService.PreviewRecipes(character); }, delegate(object value) { preview = (ContentKitPreview)value; status.Text = preview.Summary; });
        };
        specials.Click += async delegate {
            IContentCharacterCosmeticService specialService = service as IContentCharacterCosmeticService; if (specialService == null) return; ContentKitCharacter character = characters.SelectedItem as ContentKitCharacter;
            await Work(delegate { return specialService.PreviewLarvaTank(character); }, delegate(object value) { preview = (ContentKitPreview)value; status.Text = preview.Summary; });
        };
        // Opens a modal dialog directly instead of using Work, so busy is not set and any
        // exception is only shown in the status box.
        weapons.Click += delegate {
            IContentWeaponService weaponService = service as IContentWeaponService; ContentKitCharacter selectedCharacter = characters.SelectedItem as ContentKitCharacter;
            if (weaponService == null || selectedCharacter == null) return;
            Clear();
            try {
                using (ContentWeaponForm form = new ContentWeaponForm(weaponService, selectedCharacter)) if (form.ShowDialog(this) == DialogResult.OK) {
                    // After a confirmed dialog, both lists are emptied, so the user must inspect
                    // again before starting another action.
                    characters.Items.Clear(); cargo.Items.Clear(); status.Text = form.Result.Message + "\r\nBackup: " + form.Result.Backup;
                }
            } catch (Exception ex) { status.Text = ex.Message; }
        };
        apply.Click += async delegate {
            // The preview is taken and nulled before the call, so a second click cannot apply the
            // same preview twice.
            if (preview == null) return; ContentKitPreview chosen = preview; preview = null;
            // Appends the backup line only when the result carries one, then empties both lists,
            // so the next action starts with a fresh inspection.
            await Work(delegate { return service.Apply(chosen); }, delegate(object value) { ContentKitResult r = (ContentKitResult)value; status.Text = r.Outcome + ": " + r.Message + (String.IsNullOrEmpty(r.Backup) ? "" : "\r\nBackup/request: " + r.Backup); characters.Items.Clear(); cargo.Items.Clear(); });
        };
        // ItemCheck fires before the box changes state, so e.NewValue holds the new state; any
        // change clears the preview and updates the counts.
        search.TextChanged += delegate { Render(); }; products.ItemCheck += delegate(object sender, ItemCheckEventArgs e) {
            if (binding) return; ContentKitItem item = (ContentKitItem)products.Items[e.Index];
            if (e.NewValue == CheckState.Checked) selected.Add(item.Id); else selected.Remove(item.Id); Clear(); Count();
        }; characters.SelectedIndexChanged += delegate { Clear(); cargo.Items.Clear(); ContentKitCharacter selected = characters.SelectedItem as ContentKitCharacter; if (selected != null) { if (selected.BlockedReason != null) status.Text = selected.BlockedReason; else foreach (ContentKitInventory inventory in selected.Inventories) cargo.Items.Add(inventory); } if (cargo.Items.Count == 1) cargo.SelectedIndex = 0; Count(); };
        // Render and Buttons run once at the end to fill the list and set initial states.
        cargo.SelectedIndexChanged += delegate { Clear(); Count(); }; FormClosing += CloseGuard; Render(); Buttons();
    }
    /// <summary>
    /// Refills the list with binding set, so the check states restored from selected are not
    /// recorded again as user changes.
    /// </summary>
    private void Render() {
        binding = true; products.BeginUpdate();
        try { products.Items.Clear(); string query = search.Text.Trim();
            // An empty query shows every item; otherwise the query is a case-insensitive substring
            // of "Name Id Category", so "tank" matches an item whose category text contains
            // "Tank".
            foreach (ContentKitItem item in service.Items.Where(delegate(ContentKitItem x) { return query.Length == 0 || (x.Name + " " + x.Id + " " + x.Category).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0; })) products.Items.Add(item, selected.Contains(item.Id));
        } finally { products.EndUpdate(); binding = false; } Count();
    }
    /// <summary>
    /// Dropping the preview disables apply until a new check succeeds.
    /// </summary>
    private void Clear() { preview = null; Buttons(); }
    /// <summary>
    /// Draws items in the dark colours; a negative e.Index draws the selected item in the closed
    /// box, and the text comes from Convert.ToString of the item, cut with an ellipsis when too
    /// long.
    /// </summary>
    internal static void StyleComboBox(ComboBox combo) { combo.DrawMode = DrawMode.OwnerDrawFixed; combo.FlatStyle = FlatStyle.Flat; combo.BackColor = Color.FromArgb(21, 29, 43); combo.ForeColor = Color.Gainsboro; combo.DrawItem += delegate(object sender, DrawItemEventArgs e) { using (SolidBrush back = new SolidBrush(Color.FromArgb(21, 29, 43))) e.Graphics.FillRectangle(back, e.Bounds); int index = e.Index < 0 ? combo.SelectedIndex : e.Index; if (index >= 0 && index < combo.Items.Count) TextRenderer.DrawText(e.Graphics, Convert.ToString(combo.Items[index]), combo.Font, e.Bounds, Color.Gainsboro, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); e.DrawFocusRectangle(); }; }
    /// <summary>
    /// Shows e.g. "3 selected · 40 shown / 200 verified items · 12 vacant destination slots"; the
    /// slot part appears only when a cargo inventory is chosen.
    /// </summary>
    private void Count() { ContentKitInventory inventory = cargo.SelectedItem as ContentKitInventory; counts.Text = selected.Count + " selected · " + products.Items.Count + " shown / " + service.Items.Count + " verified items" + (inventory == null ? "" : " · " + inventory.FreeSlots + " vacant destination slots"); Buttons(); }
    private void Buttons() {
        inspect.Enabled = !busy; search.Enabled = !busy; products.Enabled = !busy; characters.Enabled = !busy; cargo.Enabled = !busy;
        ContentKitInventory selectedInventory = cargo.SelectedItem as ContentKitInventory;
        ContentKitCharacter selectedCharacter = characters.SelectedItem as ContentKitCharacter;
        // Check needs between 1 and 120 ids and no more than the free slots, so 5 ids with 4 free
        // slots leave it disabled.
        check.Enabled = !busy && selectedInventory != null && selected.Count > 0 && selected.Count <= 120 && selected.Count <= selectedInventory.FreeSlots;
        recipes.Enabled = !busy && service is IContentRecipeService && selectedCharacter != null && selectedCharacter.BlockedReason == null;
        specials.Enabled = !busy && service is IContentCharacterCosmeticService && selectedCharacter != null && selectedCharacter.BlockedReason == null;
        weapons.Enabled = !busy && service is IContentWeaponService && selectedCharacter != null && selectedCharacter.BlockedReason == null;
        // Apply needs a preview with at least one item; its label comes from the preview when it
        // has one, otherwise the default text.
        apply.Enabled = !busy && preview != null && preview.ItemCount > 0; apply.Text = preview == null || String.IsNullOrEmpty(preview.ActionLabel) ? "Add selected · one each" : preview.ActionLabel;
    }
    /// <summary>
    /// Runs one service call at a time: a second call while busy returns at once without running.
    /// </summary>
    private async System.Threading.Tasks.Task Work(Func<object> work, Action<object> complete) {
        if (busy) return; busy = true; Buttons(); status.Text = "Checking copied save data. Keep No Man’s Sky and NomNom closed…";
        object result = null; Exception failure = null;
        // ConfigureAwait(false) lets the code after the await continue off the UI thread, which is
        // why the result goes through Marshal.
        try { result = await System.Threading.Tasks.Task.Factory.StartNew(work).ConfigureAwait(false); }
        catch (Exception ex) { failure = ex; }
        // If the form was disposed meanwhile, nothing is touched; otherwise busy is reset, then
        // either complete runs or the preview is cleared and the error message shown.
        await Marshal(delegate { if (IsDisposed || Disposing) return; busy = false; if (failure == null) complete(result); else { preview = null; status.Text = failure.Message; } Buttons(); }).ConfigureAwait(false);
    }
    /// <summary>
    /// Runs an action on the UI thread and returns a task that completes when it has run; it
    /// completes with false when the form is disposed or BeginInvoke throws
    /// InvalidOperationException.
    /// </summary>
    private System.Threading.Tasks.Task Marshal(Action action) {
        System.Threading.Tasks.TaskCompletionSource<bool> done = new System.Threading.Tasks.TaskCompletionSource<bool>();
        if (IsDisposed || Disposing) { done.SetResult(false); return done.Task; }
        // An exception thrown by the action faults the returned task, so the awaiting Work sees
        // it.
        MethodInvoker call = delegate { try { if (!IsDisposed && !Disposing) action(); done.SetResult(true); } catch (Exception ex) { done.SetException(ex); } };
        try { if (InvokeRequired) BeginInvoke(call); else call(); }
        catch (InvalidOperationException) { done.TrySetResult(false); }
        return done.Task;
    }
    /// <summary>
    /// Cancels closing while busy, so the form stays open until the running call has reported its
    /// result.
    /// </summary>
    private void CloseGuard(object sender, FormClosingEventArgs e) { if (!busy) return; e.Cancel = true; status.Text = "A copied-save check or save transaction is still running. Wait for its verified result before closing this window."; }
}
}
