/*
 * Handles the main window's user actions: rescanning providers, removing, importing and
 * registering installations and games, checking for catalog and app updates, switching the theme,
 * choosing the mod folder, and the staged exit. Long actions go through Run, which sets busy,
 * disables inputs and turns any exception into a logged status message. The observed fingerprint
 * from coordinator.Fingerprint() is refreshed after each scan or removal. Recovery flags on
 * coordinator and providers gate refresh, update checks and exit cleanup. Exit runs RequestExit,
 * then AttemptExit inside Run, then FinishExit, and ExitPendingOperation can end it early at two
 * points.
 */
using Mirinor.OpenXR;
namespace Mirinor.Switcher;
public sealed partial class MainForm:Form{
    /// <summary>
    /// Returns a completed task so it can be passed to Run like the asynchronous actions, even
    /// though all of its work is synchronous.
    /// </summary>
    Task RefreshState(){
        SaveControls();
        // A VectorXR removal that finishes in the background is completed here, and the version
        // lists are rebuilt at once so the removed entry disappears.
        if(providers.TryCompleteVectorRemoval(state,SetStatus))PopulateVersions();
        // While the removal is still waiting, the method stops before discovery, so the
        // installation list and fingerprint stay as they were.
        if(providers.VectorRemovalPending){
            SetStatus("Waiting for VectorXR removal to finish. MIRINOR checks automatically while games are closed. If cancelled, use Recover operation; Exit remains available.");
            return Task.CompletedTask;
        }
        // An interrupted provider install or removal blocks the refresh with an exception, which
        // Run shows as the status message.
        if(providers.RemovalRecoveryPending||providers.InstallationRecoveryPending)throw new InvalidOperationException("Use Recover operation before refreshing an interrupted installation or removal.");
        if(!coordinator.RecoveryPending)VectorSnapshots.Reconcile(storage,host.VectorSettingsPath);
        // DistinctBy keeps the first discovered entry for each executable path, ignoring case, so
        // C:\X\a.exe and c:\x\A.EXE count as one installation.
        state.Installations=providers.Discover(state).DistinctBy(i=>i.Executable,StringComparer.OrdinalIgnoreCase).ToList();
        observed=coordinator.Fingerprint();
        PopulateVersions();runtime.Text="OpenXR runtime: "+Path.GetFileNameWithoutExtension(OpenXrRegistry.Runtime());
        // The fingerprint is marked as reviewed only when no coordinator recovery is pending, so a
        // setup that needs recovery is never recorded as reviewed.
        if(!coordinator.RecoveryPending)state.LastReviewedFingerprint=observed;
        SetStatus(coordinator.RecoveryPending?"Recovery required. Originals and the recovery journal are preserved.":"Setup refreshed.");storage.Save(state);
        return Task.CompletedTask;
    }
    async Task RemoveSelected(){
        if(preview)throw new InvalidOperationException("UI preview: removal is disabled.");
        SaveControls();RequireObservedSetup();var installation=SelectedInstallation()
            ??throw new InvalidOperationException("Select an installed version first.");
        // An empty fingerprint means no scan has been recorded in this session, so removal waits
        // for a rescan. RequireIdle is expected to throw while any configured game is running.
        if(observed.Length==0)throw new InvalidOperationException("Use Rescan setup before removing a provider.");host.RequireIdle(state.Games);
        var message=providers.RemovalDescription(installation)
            +"\n\nIf this provider is active, MIRINOR will deactivate it first. All games must be closed. Continue?";
        // Button2 is the default, so pressing Enter on the warning cancels the removal.
        if(CenteredMessageBox.Show(this,message,installation.Provider==ProviderId.VectorXR?"Uninstall VectorXR":"Remove OFXR version",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        // The fingerprint taken before the confirmation is passed along, and afterwards it is
        // replaced by a fresh one so later actions compare against the changed setup.
        await providers.Remove(installation,state,observed,SetStatus);
        observed=coordinator.Fingerprint();PopulateVersions();storage.Save(state);
    }
    void AddGame(){
        // Returns silently while an operation is running instead of opening the file picker.
        if(busy)return;using OpenFileDialog dialog=new(){Filter="Game executable (*.exe)|*.exe",Title="Choose the game's executable, not its launcher"};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;SaveControls();
        string identity=GameDiscovery.Identity(dialog.FileName);
        // Games are matched by GameDiscovery.Identity, ignoring case, so choosing an executable
        // already in the list selects that preset instead of adding a duplicate.
        var existing=state.Games.FirstOrDefault(g=>GameDiscovery.Identity(g.Executable).Equals(identity,StringComparison.OrdinalIgnoreCase));
        if(existing==null){existing=new GamePreset{Executable=dialog.FileName,Name=Path.GetFileNameWithoutExtension(dialog.FileName)};state.Games.Add(existing);}
        // ReloadGames runs with loading set, and LoadGame runs only after loading is cleared
        // again.
        state.SelectedGameId=existing.Id;loading=true;ReloadGames();loading=false;LoadGame();
    }
    void ImportInstallation(){
        using FolderBrowserDialog dialog=new(){Description="Choose a provider folder. MIRINOR verifies it against its signed catalog."};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        var imported=providers.Identify(dialog.SelectedPath);
        // Any entry with the same executable, ignoring case, is removed first, so importing a
        // folder again replaces the old record rather than duplicating it.
        state.Installations.RemoveAll(i=>i.Executable.Equals(imported.Executable,StringComparison.OrdinalIgnoreCase));
        state.Installations.Add(imported);storage.Save(state);PopulateVersions();SetStatus($"Verified {ProviderInfo.NameOf(imported.Provider)} {imported.Version}.");
    }
    /// <summary>
    /// Serves both manual checks and background checks. A manual check may run while the form is
    /// busy and always shows its status, while a background check gives up once the window is
    /// hidden or cancelled.
    /// </summary>
    async Task CheckUpdates(bool manual,CancellationToken cancellation=default){
        if(manual)installationDetails.SetExpanded(true);
        updateStatus.Text="Checking official provider releases…";
        string catalogNotice="";
        try{
            // The predicate is passed to Refresh rather than checked once here, and it only allows
            // the refresh while the form is still shown and no operation or recovery is in
            // progress. Busy is ignored for manual checks.
            if(await ProviderCatalogUpdates.Refresh(
                storage,providers.Catalog,
                ()=>!IsDisposed&&Visible&&(!busy||manual)&&!coordinator.Busy&&
                    !coordinator.RecoveryPending&&!providers.InstallationRecoveryPending&&
                    !providers.RemovalRecoveryPending,
                cancellation)){
                PopulateVersions();
                UpdateVersionControls();
                catalogNotice="New mod versions are available in the Version lists. "+
                    "Choose one to download and install.\n";
            }
        }catch(OperationCanceledException)when(cancellation.IsCancellationRequested){
            throw;
        }catch(Exception ex)when(ex is HttpRequestException or IOException or
            InvalidDataException or UnauthorizedAccessException or
            System.Security.Cryptography.CryptographicException or FormatException
            or System.Text.Json.JsonException or InvalidOperationException
            or OperationCanceledException){
            storage.Log($"Provider catalog refresh: {ex.Message}");
            catalogNotice="Mod list could not refresh; saved versions remain available.\n";
        }
        // Release checks run whatever the catalog outcome was, and the catalog notice is placed
        // ahead of their lines.
        updateStatus.Text=catalogNotice+string.Join(Environment.NewLine,
            await providers.CheckReleases(cancellation,state));
        // Manual checks continue to the app update even if the window was hidden or the token was
        // cancelled meanwhile.
        if(!manual&&(!Visible||cancellation.IsCancellationRequested))return;
        if(!AppUpdate.Enabled){
            if(manual)SetStatus("Development build: MIRINOR app updates are disabled. Signed mod-list updates work independently.");
            return;
        }
        // The idle predicate turns any exception from RequireIdle into false, so a running game
        // blocks installing the update instead of failing the check. While the window is minimized
        // the update may exit without asking.
        if(await AppUpdate.CheckAsync(
            AppContext.BaseDirectory,SetStatus,
            ()=>{try{host.RequireIdle(state.Games);return(!busy||manual)&&
                !coordinator.Busy&&!coordinator.RecoveryPending&&
                !providers.InstallationRecoveryPending&&
                !providers.RemovalRecoveryPending;}catch{return false;}},
            cancellationForConfirmation:null,
            shouldExitWithoutConfirmation:()=>WindowState==FormWindowState.Minimized)){
            // AllowClose is set before Close when the update check returns true, which ends the
            // app.
            AllowClose=true;Close();
        }
    }
    async Task Run(Func<Task> action,Action<Exception>? onFailure=null){
        // The busy flag makes a second call return at once. LockInputs records exactly the
        // controls it disabled, so the finally block re-enables only those.
        if(busy)return;busy=true;RefreshPollingMode();var disabled=new List<Control>();LockInputs(this,disabled);
        // A supplied onFailure replaces the default message box. In preview mode failures only
        // reach the log and status line, and Restore runs before the box appears.
        try{await action();}catch(Exception error){storage.Log(error.ToString());SetStatus(error.Message);if(onFailure!=null)onFailure(error);else if(!preview){Restore();CenteredMessageBox.Show(this,error.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Information);}}
        finally{busy=false;foreach(var control in disabled)if(!control.IsDisposed)control.Enabled=true;
            // Cleanup skips a form that is already disposing, which happens when the action itself
            // closed it, as the exit paths do.
            if(!IsDisposed&&!Disposing){if(Visible||preview)UpdateCurrentSetup();RefreshPollingMode();}}
    }
    /// <summary>
    /// The status label is hidden for blank text, and AccessibleName mirrors the text so screen
    /// readers announce the same message.
    /// </summary>
    void SetStatus(string text){status.Text=text;status.AccessibleName=text;status.Visible=!string.IsNullOrWhiteSpace(text);}
    public void SetLight(bool light){state.LightTheme=light;
        Color bg=WindowTheme.Background(light),card=WindowTheme.Surface(light),text=WindowTheme.Foreground(light),teal=WindowTheme.Accent(light),button=WindowTheme.Control(light);
        // Buttons and combo boxes get the control colour while every other control gets the window
        // background, recursively through all children.
        void Paint(Control c){c.BackColor=c is Button||c is ComboBox?button:bg;c.ForeColor=text;if(c is Button b)b.FlatAppearance.BorderColor=ColorTranslator.FromHtml(light?"#a9bdc8":"#304a53");foreach(Control child in c.Controls)Paint(child);}Paint(this);
        // This must run after Paint, because it overrides the background of each surface and its
        // direct non-button, non-combo children with the card colour.
        foreach(var surface in surfaces){surface.BackColor=card;foreach(Control child in surface.Controls)if(child is not System.Windows.Forms.Button&&child is not ComboBox)child.BackColor=card;}
        apply.BackColor=teal;apply.ForeColor=light?Color.White:bg;apply.Font=new Font("Segoe UI",10F,FontStyle.Bold);
        // The theme toggle is labelled with the opposite appearance, the one it will switch to.
        foreach(var b in navigation.Where(b=>b.Tag as string=="theme"))b.Text=light?"Use dark appearance":"Use light appearance";
        // Preview mode changes colours without saving the preference.
        WindowTheme.Caption(this,light);UpdateSelection();if(!preview)storage.Save(state);Invalidate(true);
    }
    async Task RequestExit(){
        // Repeated requests are ignored once closing has begun or closing is already allowed.
        if(closing||AllowClose||IsDisposed)return;exitRequested=true;
        ShowExitStatus(busy?"Exit queued…":"Exiting…",
            busy?"Exit requested. MIRINOR will close after the current operation finishes safely."
                :"Exit requested. Checking that provider cleanup is safe…");
        // While an operation runs, exitTimer is started instead of attempting the exit now.
        if(busy){exitTimer.Start();return;}
        await Run(AttemptExit);
    }
    void ShowExitStatus(string label,string message){
        // exitButton can be null. Refresh repaints it at once so the new label appears before any
        // long await.
        if(exitButton!=null){exitButton.Text=label;exitButton.Refresh();}
        exitMenu.Text=label;SetStatus(message);
    }
    async Task AttemptExit(){
        if(preview){AllowClose=true;Close();return;}
        if(ExitPendingOperation())return;
        SaveBeforeExit();
        // The games are copied to an array on the UI thread because RequireIdle then runs on a
        // pool thread while the list may still change.
        var gamesToCheck=state.Games.ToArray();
        // If any game or provider editor is still running, the exit is queued on exitTimer rather
        // than forced.
        try{await Task.Run(()=>host.RequireIdle(gamesToCheck));}catch(Exception error){exitTimer.Start();ShowExitStatus("Exit queued…","Waiting to exit: "+error.Message+" MIRINOR will close automatically once games and provider editors close.");return;}
        await FinishExit();
    }
    void SaveBeforeExit(){
        try{SaveControls();SaveWindowPlacement();}catch(Exception error){storage.Log("Unable to save preferences during Exit; closing remains available. "+error);}
    }
    /// <summary>
    /// Returns true after closing the app when any recovery is pending, leaving recovery records in
    /// place and skipping provider cleanup. It returns false otherwise so the caller continues.
    /// </summary>
    bool ExitPendingOperation(){
        if(!coordinator.RecoveryPending&&!providers.InstallationRecoveryPending&&
           !providers.RemovalRecoveryPending)return false;
        exitTimer.Stop();exitRequested=false;SaveBeforeExit();
        storage.Log("Exited with an operation pending. Recovery records preserved; no provider cleanup performed.");
        AllowClose=true;Close();return true;
    }
    async Task FinishExit(){
        // closing is set first so further RequestExit calls return early during cleanup.
        closing=true;ShowExitStatus("Exiting…","Closing providers safely. Complete any Windows elevation prompt to finish cleanup.");
        exitTimer.Stop();exitRequested=false;
        // Checked again because recovery state may have changed while AttemptExit waited for idle
        // games.
        if(ExitPendingOperation())return;
        // A JSON round trip gives an independent copy, so switching it to Off leaves loadedGame
        // untouched. Without a loaded game, a preset named Cleanup is used.
        var disabled=Json.Read<GamePreset>(Json.Write(loadedGame??new GamePreset{Name="Cleanup"}));
        disabled.Provider=ProviderId.Off;disabled.KeepVectorFeatures=false;
        // Applying the Off preset with a fresh fingerprint is the provider cleanup. A failure is
        // reported, but closing proceeds either way.
        try{await coordinator.Apply(state,disabled,null,coordinator.Fingerprint());}
        catch(Exception error){storage.Log("Exit cleanup failed; closing without further changes. "+error);CenteredMessageBox.Show(this,"MIRINOR could not complete provider cleanup. Some providers may remain enabled. Any recovery records have been kept.\n\nMIRINOR will now close without making further changes.\n\n"+error.Message,"Closing MIRINOR",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        AllowClose=true;Close();
    }
    /// <summary>
    /// Lists the runtime, the tray process and recovery status, then two lines per registered
    /// layer: hive, bitness, enabled state and name, followed by the indented manifest path.
    /// </summary>
    void ShowDiagnostics(){
        var lines=new[]{"MIRINOR OpenXR FG Switcher 0.1.0","No in-game generation measurement is performed by MIRINOR.","",
            "Runtime: "+OpenXrRegistry.Runtime(),"OFXR tray: "+(host.RunningTray()??"Not running"),
            "Recovery pending: "+coordinator.RecoveryPending,""}.Concat(host.Layers()
            .Select(r=>$"{r.Hive} {r.View}-bit • {(r.Enabled?"Enabled":"Disabled")} • {r.LayerName}\r\n  {r.Manifest}")).ToArray();
        using Form form=new(){Text="OpenXR diagnostics",Size=new Size(850,570),StartPosition=FormStartPosition.CenterParent};form.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Dock=DockStyle.Fill,Text=string.Join(Environment.NewLine,lines),Font=new Font("Consolas",10)});WindowTheme.Bind(form,state.LightTheme);form.ShowDialog(this);
    }
    void ShowNotes(){
        SaveControls();UpdateCurrentSetup();
        if(loadedGame==null){SetStatus("Add a game before recording a test.");return;}
        // The applied setup is used only when it was verified and belongs to the loaded game.
        // Otherwise the editable preset is passed, and the notes form is told which one it got.
        bool applied=appliedVerified&&state.AppliedSetup?.Id==loadedGame.Id;
        var setup=Json.Read<GamePreset>(Json.Write(applied?state.AppliedSetup!:loadedGame));
        using NotesForm form=new(storage,setup,setup.Provider==ProviderId.Off?"Off"
            :setup.Versions.GetValueOrDefault(setup.Provider,"Unknown"),
            OpenXrRegistry.Runtime(),state.LightTheme,applied);form.ShowDialog(this);
    }
    protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);WindowTheme.Caption(this,state.LightTheme);}
    public void SavePreview(string path){using var bitmap=new Bitmap(Width,Height);this.DrawScreenToBitmap(bitmap,new Rectangle(Point.Empty,Size));bitmap.Save(path);}
    /// <summary>
    /// Running the capture inside Run makes the image show the form busy, with its inputs locked.
    /// </summary>
    public Task SaveBusyPreview(string path){if(!preview)throw new InvalidOperationException("Busy preview is only available in UI smoke mode.");
        return Run(()=>{SavePreview(path);return Task.CompletedTask;});}
    void ChooseModFolder(){
        using var dialog=new Form{Text="Mod installation folder",Font=Font,ClientSize=new Size(720,360),
            MinimumSize=new Size(650,390),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false};
        // A null choice means the default locations. The Defaults button resets it to null rather
        // than storing the default path.
        string? chosen=state.ProviderRoot;
        var table=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,ColumnCount=1,RowCount=5,Padding=new Padding(18)};
        // One auto-sized row each for the title, path, buttons, help text and footer.
        for(int i=0;i<5;i++)table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));dialog.Controls.Add(table);
        table.Controls.Add(TextLabel("Choose the root folder for new mod installations",12F,true));
        var path=new TextBox{ReadOnly=true,Dock=DockStyle.Top,Text=ProviderPaths.Root(storage,state)};table.Controls.Add(path);
        var actions=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top};var browse=Button("Browse…");var defaults=Button("Use defaults");
        actions.Controls.Add(browse);actions.Controls.Add(defaults);table.Controls.Add(actions);
        var help=new Label{AutoSize=true,MaximumSize=new Size(665,0),Text="New OFXR installs use separate fork and version subfolders. New VectorXR installs use a VectorXR subfolder through the official installer.\n\nExisting installations are not moved. To relocate VectorXR, uninstall it first, then reinstall. Defaults: OFXR in MIRINOR’s data folder; VectorXR in Program Files. Settings and notes stay in MIRINOR’s data folder."};
        table.Controls.Add(help);
        var footer=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,FlowDirection=FlowDirection.RightToLeft};
        var save=Button("Save folder");var cancel=Button("Cancel");cancel.DialogResult=DialogResult.Cancel;
        // The footer flows right to left, so Cancel, added first, sits on the far right. Escape
        // cancels and Enter saves.
        footer.Controls.Add(cancel);footer.Controls.Add(save);table.Controls.Add(footer);dialog.CancelButton=cancel;dialog.AcceptButton=save;
        browse.Click+=(_,_)=>{using var folder=new FolderBrowserDialog{Description="Choose a root folder for future OpenXR mod installations",UseDescriptionForTitle=true,
            SelectedPath=path.Text};if(folder.ShowDialog(dialog)==DialogResult.OK){chosen=folder.SelectedPath;path.Text=chosen;}};
        defaults.Click+=(_,_)=>{chosen=null;path.Text=Path.Combine(storage.Root,"providers");};
        save.Click+=(_,_)=>{try{if(preview)throw new InvalidOperationException("UI preview: folder changes are disabled.");
            // A custom root is validated only when one was chosen, so saving the defaults always
            // succeeds.
            if(chosen!=null){chosen=ProviderPaths.ValidateRoot(chosen);var package=AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                // The trailing separator makes a sibling such as C:\AppMods pass, while C:\App and
                // C:\App\x are rejected.
                if(chosen.Equals(package,StringComparison.OrdinalIgnoreCase)||chosen.StartsWith(package+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Choose a folder outside the MIRINOR application package so updates cannot remove your mods.");
                // The root may not equal any known installation directory or lie inside one.
                if(state.Installations.Any(i=>chosen.Equals(i.Directory,StringComparison.OrdinalIgnoreCase)||chosen.StartsWith(i.Directory.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))throw new IOException("Choose a root outside existing provider installations.");
                ProviderPaths.CheckWritable(chosen);}
            state.ProviderRoot=chosen;
            storage.Save(state);
            // Any validation error is shown over the dialog, which stays open so another folder
            // can be chosen.
            dialog.DialogResult=DialogResult.OK;dialog.Close();}catch(Exception error){CenteredMessageBox.Show(dialog,error.Message,"Mod folder",MessageBoxButtons.OK,MessageBoxIcon.Information);}};
        WindowTheme.Bind(dialog,state.LightTheme);
        // Only the stored root changes here. Existing installations are left where they are.
        if(dialog.ShowDialog(this)==DialogResult.OK){UpdateSelection();SetStatus("Mod folder saved for future installations. Existing mods, settings and runtime were not changed.");}
    }
}
