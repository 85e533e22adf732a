/*
 * Main window of the OpenXR frame-generation switcher. The constructor builds the services, tray
 * icon and controls, then wires their events. Background work runs off statusTimer, whose mode
 * RefreshPollingMode recomputes from visibility, busy state and any pending VectorXR removal;
 * PollStatus runs each tick and RefreshOnReturn runs when the window comes back. Before changes,
 * RequireObservedSetup checks that the setup still matches the stored fingerprint. In preview
 * mode, VerifyBackgroundPreview drives a scripted check of this polling and of the startup dialog,
 * then writes idle.json.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using Mirinor.OpenXR;
using Timer = System.Windows.Forms.Timer;
namespace Mirinor.Switcher;
public sealed partial class MainForm:Form{
    /// <summary>
    /// Hidden from designer serialization; VerifyBackgroundPreview sets it to true just before
    /// calling Close.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AllowClose{get;set;}
    /// <summary>
    /// returnedRefresh guards RefreshOnReturn against re-entry; startupUpdatesChecked works with
    /// lastUpdateCheck to throttle update checks; monitoringPreview lets preview mode poll at all.
    /// </summary>
    private bool sessionReady,returnedRefresh,startupUpdatesChecked ,monitoringPreview;
    private BackgroundCheckMode checkMode=BackgroundCheckMode.Stopped;
    /// <summary>
    /// Tick counters that PollStatus and RefreshOnReturn increment; VerifyBackgroundPreview
    /// compares them before and after each step to prove ticks happened or did not.
    /// </summary>
    private int periodicChecks,returnChecks;
    /// <summary>
    /// Token source of the running visible update check, kept so RefreshPollingMode can cancel it
    /// when the window hides; null when no check runs.
    /// </summary>
    private CancellationTokenSource? visibleUpdateCheck;
    private DateTimeOffset lastUpdateCheck=DateTimeOffset.MinValue;
    private readonly Storage storage;
    private readonly AppState state;
    private readonly WindowsHost host;
    private readonly ProviderManager providers;
    private readonly SwitchCoordinator coordinator;
    private readonly bool preview;
    private readonly string? startupFailure;
    private readonly ComboBox games=Combo(),method=Combo(),multiplier=Combo(),quality=Combo(),scale=Combo(),overlayPosition=Combo(),overlaySize=Combo();
    private readonly CheckBox hybrid=new ThemeCheckBox{Text="Hybrid (DLSS game motion + optical flow)",AutoSize=true},hybridDepth=new ThemeCheckBox{Text="Hybrid depth search",AutoSize=true},
        hudFix=new ThemeCheckBox{Text="HUD fix",AutoSize=true},overlayLatency=new ThemeCheckBox{Text="Show latency",AutoSize=true},
        overlayMultiplier=new ThemeCheckBox{Text="Show multiplier",AutoSize=true},overlayHybrid=new ThemeCheckBox{Text="Show Hybrid status",AutoSize=true};
    private readonly FlowLayoutPanel djulesOptions=new(){AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.TopDown,WrapContents=false},
        overlayDetails=new(){AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true};
    private readonly Dictionary<ProviderId,RadioButton> choices=[];
    private readonly Dictionary<ProviderId,ComboBox> versions=[];
    private readonly Dictionary<ProviderId,Label> providerStatus=[];
    private readonly CheckBox keepVector=new ThemeCheckBox{Text="Keep VectorXR's other features",AutoSize=true},
        overlay=new ThemeCheckBox{Text="Show provider overlay",AutoSize=true},preferFps=new ThemeCheckBox{Text="Prefer FPS over latency",AutoSize=true},
        lowerVram=new ThemeCheckBox{Text="Lower VRAM",AutoSize=true};
    private readonly Label status=new WrappingLabel{Dock=DockStyle.Top,Padding=new Padding(12),TextAlign=System.Drawing.ContentAlignment.MiddleLeft},
        runtime=new WrappingLabel{Dock=DockStyle.Top},setupHint=TextLabel("Choose a mod to edit its settings.",10,false),updateStatus=TextLabel("Provider updates are checked automatically. You choose when to install.",9,false);
    private readonly Button apply=Button("Apply setup"),advanced=Button("Advanced settings"),remove=Button("Remove this version…");
    private readonly Panel workspace=new WorkspacePanel{Dock=DockStyle.Fill};
    private readonly NotifyIcon tray;
    private readonly Timer exitTimer=new(){Interval=3000};
    private Button? exitButton;
    private readonly ToolStripMenuItem exitMenu=new("Exit");
    private readonly List<Button> navigation=[];
    private readonly List<Control> surfaces=[];
    /// <summary>
    /// Setup fingerprint last seen; an empty string means unknown, and RequireObservedSetup refuses
    /// changes until it is set again.
    /// </summary>
    private string observed="";
    private bool loading,busy,exitRequested,closing,startupHandled;
    private GamePreset? loadedGame;
    private readonly Label currentHeading=TextLabel("CURRENT SETUP",9,true),currentName=TextLabel("Checking setup…",21,true),currentDetail=TextLabel("",10,false),
        settingsHeading=TextLabel("Mod settings",15,true),pendingHint=TextLabel("",10,false),offHint=TextLabel("Turn off frame generation from all managed mods for a baseline test.",10,false),
        installLocation=TextLabel("",9,false),providerUpdateHint=TextLabel("",9,false),vectorProfile=TextLabel("",9,false),compatibility=TextLabel("",9,false),
        overlayOptionsHeading=TextLabel("FPS overlay options",9,true);
    private readonly DisclosureSection moreOptions=new(),installationDetails=new(),compatibilityDetails=new();
    private readonly ToolTip hints=new(){AutoPopDelay=12000,InitialDelay=500,ReshowDelay=150,ShowAlways=true};
    private string compatibilityAttention="";
    private readonly Dictionary<ProviderId,Control> versionRows=[];
    private readonly Dictionary<ProviderId,Button> installButtons=[];
    private readonly Label coexistHint=TextLabel("Experimental • VectorXR FG stays off.",9,false);
    /// <summary>
    /// Default 5 s polling interval; the preview test lowers it to 50 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer statusTimer=new(){Interval=5000};
    private bool appliedVerified;private Button? recoveryButton;
    private bool windowPlacementReady,resizingWindow;private FormWindowState lastVisibleWindowState;
    [DllImport("user32.dll")]private static extern nint GetLastActivePopup(nint window);
    [DllImport("user32.dll")]private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]private static extern bool PostMessage(nint window,uint message,nint wParam,nint lParam);
    /// <summary>
    /// Handlers are attached only after BuildLayout, because choices and versions start empty and
    /// the loops subscribe to whatever they hold by then.
    /// </summary>
    public MainForm(Storage storage,AppState state,WindowsHost host,Catalog catalog,bool preview=false,bool startMinimized=false,string? startupFailure=null){
        this.storage=storage;this.state=state;this.host=host;this.preview=preview;this.startupFailure=startupFailure;
        providers=new ProviderManager(storage,catalog,host);
        coordinator=new SwitchCoordinator(storage,host,catalog.Verify,catalog.ValidateCoexistence,catalog.Get);
        // A normal launch can start hidden, from the argument or the saved startup setting. It
        // never does when startup failed or in preview, so errors and tests stay visible. Hiding
        // uses zero opacity and no taskbar entry rather than skipping Show.
        var startHidden=startupFailure is null&&!preview&&(startMinimized||state.Startup.StartMinimized);
        if(startHidden){Opacity=0;ShowInTaskbar=false;}
        Text="MIRINOR OpenXR FG Switcher";Font=new Font("Segoe UI",10f);ClientSize=new Size(1160,850);MinimumSize=new Size(1050,800);
        StartPosition=FormStartPosition.CenterScreen;
        // The window icon comes from the embedded resource and the tray icon reuses it; the tray
        // stays invisible in preview.
        using var iconStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("mirinor.ico")!;
        Icon=new Icon(iconStream);
        tray=new NotifyIcon{Icon=Icon,Text="MIRINOR OpenXR FG Switcher",Visible=!preview};
        var menu=new ContextMenuStrip();
        menu.Items.Add("Open MIRINOR Switcher",null,OpenFromTray);
        exitMenu.Click+=ExitFromTray;
        menu.Items.Add(exitMenu);
        tray.ContextMenuStrip=menu;
        tray.DoubleClick+=TrayDoubleClicked;
        BuildLayout();
        games.DropDown+=GamesDropDown;
        games.SelectedIndexChanged+=GameChanged;
        // Each lambda captures its own radio button and the startHidden flag for
        // ProviderChoiceChanged.
        foreach(var choice in choices.Values)choice.CheckedChanged+=(_,_)=>ProviderChoiceChanged(choice,startHidden);
        method.SelectedIndexChanged+=MethodChanged;
        multiplier.SelectedIndexChanged+=MultiplierChanged;
        hybrid.CheckedChanged+=HybridChanged;
        overlayPosition.SelectedIndexChanged+=OverlayPositionChanged;
        foreach(var version in versions.Values)version.SelectedIndexChanged+=VersionChanged;
        keepVector.CheckedChanged+=KeepVectorChanged;
        apply.Click+=ApplyClicked;
        remove.Click+=RemoveClicked;
        advanced.Click+=AdvancedClicked;
        FormClosing+=MainFormClosing;
        Resize+=MainFormResized;
        FormClosed+=MainFormClosed;
        exitTimer.Tick+=ExitTimerTick;
        Shown+=(_,_)=>MainFormShown(startHidden);
        SetLight(state.LightTheme);
        // Version combos and several checkboxes also have specific handlers attached above, so
        // those run before the generic SettingSelected or SettingToggled.
        foreach(var combo in new[]{method,multiplier,quality,scale,overlayPosition,overlaySize}.Concat(versions.Values))combo.SelectedIndexChanged+=SettingSelected;
        foreach(var box in new[]{overlay,preferFps,lowerVram,keepVector,hybrid,hybridDepth,hudFix,overlayLatency,overlayMultiplier,overlayHybrid})box.CheckedChanged+=SettingToggled;
        statusTimer.Tick+=StatusTimerTick;
        VisibleChanged+=MainFormVisibleChanged;
        Activated+=MainFormActivated;
        FormClosed+=MainFormReleased;
        InitializeWindowPlacement();
    }
    /// <summary>
    /// Cancels any visible update check as soon as the window is hidden. In preview without
    /// monitoringPreview polling is always stopped. Otherwise BackgroundMonitoring picks the mode
    /// from whether the window is visible and not minimized, busy, and whether a VectorXR removal
    /// is pending; removalForTest overrides that flag. The timer runs in every mode except Stopped.
    /// </summary>
    private void RefreshPollingMode(bool? removalForTest=null){
        if(IsDisposed||Disposing)return;
        if(!Visible)visibleUpdateCheck?.Cancel();
        checkMode=preview&&!monitoringPreview?BackgroundCheckMode.Stopped
            :BackgroundMonitoring.Mode(Visible&&WindowState!=FormWindowState.Minimized,busy,removalForTest??(!preview&&providers.VectorRemovalPending));
        statusTimer.Enabled=checkMode!=BackgroundCheckMode.Stopped;
    }
    /// <summary>
    /// Busy ticks are skipped entirely. In preview the tick is counted but does nothing else, which
    /// is what the test measures.
    /// </summary>
    private void PollStatus(){
        if(busy||IsDisposed)return;
        periodicChecks++;
        if(preview)return;
        // Both modes finish a pending VectorXR removal; the visible one then lists the versions, as
        // Rescan does.
        bool visibleTick=checkMode==BackgroundCheckMode.VisibleStatus&&Visible;
        // A removal check failure is only logged; PopulateVersions reruns only when a removal
        // actually completed on a visible tick.
        if(visibleTick||checkMode==BackgroundCheckMode.PendingRemoval)try{if(providers.TryCompleteVectorRemoval(state,SetStatus)&&visibleTick)PopulateVersions();}catch(Exception ex)
        {
            storage.Log("Removal check: "+ex.Message);
        }
        if(visibleTick)UpdateCurrentSetup();
        // Recomputed after each tick, so a removal finished while hidden can drop the timer back
        // to Stopped.
        RefreshPollingMode();
    }
    /// <summary>
    /// returnedRefresh blocks nested calls while a refresh is running. Busy or hidden windows skip
    /// the refresh.
    /// </summary>
    private void RefreshOnReturn(){
        if(returnedRefresh||busy||!Visible)return;returnedRefresh=true;
        try{
            returnChecks++;
            if(!preview){
                // Installations are rediscovered only when no install or removal recovery is
                // pending. Duplicates by executable path are dropped case-insensitively, so
                // "C:\G\a.exe" and "c:\g\A.exe" keep only the first.
                if(!providers.InstallationRecoveryPending&&!providers.RemovalRecoveryPending)state.Installations=providers.Discover(state).DistinctBy(i
                    =>i.Executable,StringComparer.OrdinalIgnoreCase).ToList();
                runtime.Text="OpenXR runtime: "+Path.GetFileNameWithoutExtension(OpenXrRegistry.Runtime());
                PopulateVersions();UpdateCurrentSetup();
            }
        }catch(Exception ex){observed="";SetStatus("Could not refresh setup: "+ex.Message);}finally{returnedRefresh=false;RefreshPollingMode();}
        // Started without awaiting after the guard is released; CheckVisibleStartupUpdates applies
        // its own throttle.
        if(!preview)_=CheckVisibleStartupUpdates();
    }
    private async Task CheckVisibleStartupUpdates(){
        // Runs at most once per hour after a successful start, and never while startup failed,
        // hidden or busy.
        if(startupFailure is not null||!Visible||busy||(startupUpdatesChecked&&DateTimeOffset.UtcNow-lastUpdateCheck<TimeSpan.FromHours(1)))return;
        startupUpdatesChecked=true;lastUpdateCheck=DateTimeOffset.UtcNow;
        using var cancellation=new CancellationTokenSource();visibleUpdateCheck=cancellation;
        try{await CheckUpdates(false,cancellation.Token);}
        catch(OperationCanceledException){startupUpdatesChecked=false;updateStatus.Text="Update check deferred until MIRINOR is opened.";}
        catch(Exception ex){storage.Log("Background update check: "+ex.Message);}
        finally{visibleUpdateCheck=null;}
    }
    /// <summary>
    /// Skipped in preview. Throws when no fingerprint was recorded or the current one differs, so
    /// edits made outside the app block changes here.
    /// </summary>
    private void RequireObservedSetup(){if(preview)return;var now=coordinator.Fingerprint();
        if(observed.Length==0||now!=observed){observed="";throw new InvalidOperationException("Setup changed outside MIRINOR. Use Rescan setup and review before making changes.");}}
    /// <summary>
    /// Only allowed in preview. Each Check appends "ok" or "FAIL" with a label. passed in idle.json
    /// means the script finished without an exception; individual results are in checks. The form
    /// always closes at the end.
    /// </summary>
    internal async Task VerifyBackgroundPreview(string output){
        if(!preview)throw new InvalidOperationException("Background tests require preview mode.");Directory.CreateDirectory(output);var checks=new List<string>();
        void Check(bool ok,string label)=>checks.Add((ok?"ok":"FAIL")+": "+label);
        try{
            // A 50 ms interval with a 180 ms wait lets a few visible ticks run.
            sessionReady=monitoringPreview=true;statusTimer.Interval=50;RefreshPollingMode();await Task.Delay(180);
            Check(periodicChecks>0&&checkMode==BackgroundCheckMode.VisibleStatus,"Visible window processes status ticks");
            Hide();var count=periodicChecks;Check(!statusTimer.Enabled,"Hiding immediately disables routine polling");
            // Waiting 5.2 s covers one full normal 5 s interval, so an unchanged counter shows no
            // polling while hidden.
            await Task.Delay(5200);Check(periodicChecks==count,"No hidden polling over a full normal polling interval");
            var returns=returnChecks;Restore();await Task.Delay(150);
            Check(returnChecks>returns&&periodicChecks>count,"Reopening refreshes immediately and resumes visible checks");
            // Forcing removalForTest true while hidden must keep the PendingRemoval timer; false
            // must stop it.
            await Run(async()=>StartPreviewRemoval());Hide();RefreshPollingMode(true);
            Check(statusTimer.Enabled&&checkMode==BackgroundCheckMode.PendingRemoval,"Only unfinished removal keeps its dedicated hidden check");
            RefreshPollingMode(false);Check(!statusTimer.Enabled,"Completing removal returns the hidden app to idle");
            Restore();
            // Renders the startup dialog in dark then light theme, checks its two options and that
            // it fits, and saves a screenshot of each.
            foreach(var light in new[]{false,true}){
                SetLight(light);using var dialog=CreateStartupDialog();dialog.Show(this);await Task.Delay(100);dialog.PerformLayout();
                var controls=dialog.Controls[0].Controls.Cast<Control>().ToArray();
                Check(controls.OfType<CheckBox>().Count()==2,"Independent apply and minimize startup options, light="+light);
                Check(controls.All(c=>c.Bottom<=dialog.ClientSize.Height),"Startup content fits the dialog, light="+light);
                using var image=new Bitmap(dialog.Width,dialog.Height);dialog.DrawScreenToBitmap(image,new Rectangle(Point.Empty,dialog.Size));
                image.Save(Path.Combine(output,light?"startup-light.png":"startup-dark.png"));dialog.Close();
            }
            File.WriteAllText(Path.Combine(output,"idle.json"),Json.Write(new{passed=true,checks}));}
        catch(Exception ex){File.WriteAllText(Path.Combine(output,"idle.json"),Json.Write(new{passed=false,checks,error=ex.ToString()}));}
        finally{AllowClose=true;Close();}
    }
    /// <summary>
    /// Owner-drawn drop-down list shared by all combos. Its Tag changes the drawn text: a label
    /// dictionary renames GamePreset items by Id, a HashSet of installed names appends " •
    /// installed", and a ProviderId changes the "hybrid" label.
    /// </summary>
    private static ComboBox Combo(){var combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=180,IntegralHeight=false,DropDownHeight=220,FlatStyle=FlatStyle.Flat,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=23};
        combo.DrawItem+=delegate(object? _,DrawItemEventArgs e){using var background=new SolidBrush(combo.BackColor);e.Graphics.FillRectangle(background,e.Bounds);
            // Index -1 (no item, as in the closed box with nothing selected) draws an empty string
            // over the filled background.
            var text=e.Index>=0?combo.GetItemText(combo.Items[e.Index])??"":"";if(e.Index>=0&&combo.Items[e.Index] is GamePreset preset&&combo.Tag is Dictionary<string,string> labels)
                text=labels.GetValueOrDefault(preset.Id,preset.Name);if(combo.Tag is HashSet<string> installed&&installed.Contains(text))text+=" • installed";
            // Two lookup passes turn stored keys into display labels; any text not matched passes
            // through unchanged.
            text=text switch{
                "upper_left"=>"Upper left","upper_right"=>"Upper right","lower_left"=>"Lower left","lower_right"=>"Lower right",
                "elliott_controller"=>"Controller","elliott_bottom"=>"Bottom","off"=>"Off","ofxr_reference"=>"NVIDIA OFXR 0.2.1",
                "ofxr_djules"=>"NVIDIA OFXR 0.2.13","ofxr_new"=>"NVIDIA OFXR 0.3.0","fsr3"=>"FSR 3.1",_=>text};
            text=text switch{"nvidia"=>"NVIDIA optical flow","fidelityfx"=>"FidelityFX optical flow","vectors"=>"DLSS motion vectors","dlss"=>"Native DLSS FG",
                "hybrid"=>combo.Tag is ProviderId.Tig3r?"Hybrid (needs DLSS)":"DLSS + FidelityFX",
                "extrapolate"=>"Extrapolate",
                "interpolate"=>"Interpolate",
                "dynamic"=>"Dynamic",
                "auto"=>"Auto","medium"=>"Medium","slow"=>"Slow / quality","fast"=>"Fast","performance"=>"Performance","balanced"=>"Balanced","quality"=>"Quality",
                "25"=>"25%","50"=>"50%","75"=>"75%","100"=>"100%","big"=>"Big","small"=>"Small",_=>text};
            // Text is inset 5 px and ends in an ellipsis when too wide; a focus rectangle is drawn
            // only for the focused item.
            TextRenderer.DrawText(e.Graphics,text,combo.Font,new Rectangle(e.Bounds.X+5,e.Bounds.Y,e.Bounds.Width-8,e.Bounds.Height),combo.ForeColor,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.Left);
            if((e.State&DrawItemState.Focus)!=0)e.DrawFocusRectangle();};return combo;}
    /// <summary>
    /// UseMnemonic is off, so an '&amp;' in a label is shown literally rather than becoming an
    /// access key.
    /// </summary>
    private static Button Button(string text)=>
        new ThemeButton{Text=text,UseMnemonic=false,AutoSize=true,MinimumSize=new Size(110,36),FlatStyle=FlatStyle.Flat,Padding=new Padding(8,3,8,3),Cursor=Cursors.Hand};
}
