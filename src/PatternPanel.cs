/*
 * Hosts a docked Rhino panel that stays bound to one document by its runtime serial number, and
 * builds the license and billing card shown inside it. Button handlers and refreshes start
 * background tasks that call the remote billing client. Each task hands its result back to the UI
 * thread through AsyncInvoke, which updates the shared license fields and calls Render to rebuild
 * the controls. PanelShown subscribes to the Rhino document, command and app events, and
 * Unsubscribe removes the same set. Document close, rebinding and active-document changes all
 * clear the session state and move the panel to the new serial.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.UI;
using Command = Rhino.Commands.Command;
using Font = Eto.Drawing.Font;

namespace CynoVel;

[Guid("a4cead62-359d-49c8-9bfa-89a6fe5ef684")]
public sealed partial class PatternPanel : Panel, IPanel
{
    /// <summary>
    /// Set when a trial, subscription or key request starts and cleared on the UI thread when it
    /// ends; while true the card's buttons are built disabled and the click handlers return early.
    /// </summary>
    private bool activatingLicense;
    /// <summary>
    /// Makes BuildLicenseCard start the status fetch only on its first build while configured; a
    /// directly granted trial also sets it.
    /// </summary>
    private bool licenseStatusLoaded;
    private bool manualKeyOpen;
    private string billingEmail = "";
    /// <summary>
    /// Text key that, when set, replaces the computed state line; it also holds error reasons from
    /// RemoteSeamException.
    /// </summary>
    private string? licenseStatusKey;
    private LicenseStatusInfo? licenseInfo;
    /// <summary>
    /// Owns the single running checkout poll; StartCheckoutPolling cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? billingPollCancel;
    private TextBox? billingEmailBox;
    private PasswordBox? licenseKeyBox;
    private Button? licenseActivate;
    /// <summary>
    /// Runtime serial number of the bound document; 0 means no document, which makes Active false.
    /// </summary>
    private uint serial;
    private PanelContext? context;
    private PanelText text;
    private string language;
    private string defaultDxfFolder;
    private bool advancedOpen;
    private bool proOpen;
    private bool rows;
    private bool documentUnits;
    private bool wide;
    private bool proCutSource;
    private bool proCutSubdivide;
    private string? proMarkTool;
    private bool useSavedMaterials;
    private string? catalogMaterialName;
    private MaterialSettings? catalogMaterial;
    private PatternMode? patternMode;
    private bool revealMaterialEditor;
    private string? proMaterialTool;
    private bool useWorkSet;
    private RelatedScope relatedScope;
    private RelatedKind relatedKind;
    private string? relatedReport;
    private readonly SavedPatternHighlight savedHighlight;
    /// <summary>
    /// Coalesces bursts of selection events into one pending highlight sync.
    /// </summary>
    private bool highlightQueued;
    private TopologyDisplay topologyDisplay;
    /// <summary>
    /// True between PanelShown and Unsubscribe; guards against subscribing the event handlers twice
    /// or removing them twice.
    /// </summary>
    private bool attached;
    private bool refreshNeeded;
    private bool busy;
    private bool disposed;
    /// <summary>
    /// Shared by every panel instance and created on first use through the font properties.
    /// </summary>
    private static Font? defaultFont;
    private static Font? boldFont;
    private static Font? bold13Font;
    private static Font? bold14Font;
    /// <summary>
    /// Pending dispatcher operations that Unsubscribe aborts and clears.
    /// </summary>
    private System.Windows.Threading.DispatcherOperation? update;
    private System.Windows.Threading.DispatcherOperation? dispatch;
    private long visibilityEpoch;
    private long modelRevision;
    /// <summary>
    /// CancelCalculation increments this on every cancel, so each later calculation gets a new
    /// number.
    /// </summary>
    private long calculationId;
    private CancellationTokenSource? calculationCancel;
    private int remoteQueuePosition;
    private UnitSystem contextUnits;
    private string? statusKey;
    private Label? statusBanner;
    private Panel? statusCard;
    private ProgressBar? progressBar;
    private Label? progressLabel;
    private System.Windows.Threading.DispatcherTimer? progressTimer;
    private Stopwatch? progressWatch;
    private ProgressPhase progressPhase;
    private double progressFraction;

    /// <summary>
    /// Fire-and-forget status fetch that does nothing when no remote connection is configured. The
    /// result is applied on the UI thread. The email is copied only if the user has not typed one.
    /// Any failure is swallowed, so the card keeps its previous info.
    /// </summary>
    private void RefreshLicenseStatusAsync()
    {
        if (!RemoteConnection.Configured) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var info = await RemoteBillingClient.GetStatusAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                // Render touches controls, so the update is marshalled to the UI thread; after
                // Dispose the fields are still set but Render is skipped.
                Application.Instance.AsyncInvoke(() =>
                {
                    licenseInfo = info;
                    if (!string.IsNullOrWhiteSpace(info?.Email) && string.IsNullOrWhiteSpace(billingEmail))
                    {
                        billingEmail = info.Email;
                    }
                    if (!disposed) Render();
                });
            }
            catch { /* non-blocking */ }
        });
    }

    /// <summary>
    /// Polls the checkout conversion every 2 seconds for up to 15 minutes, which is at most about
    /// 450 attempts plus request time. It ends early when the payment fails or a key arrives.
    /// Cancelling the previous source first means only one loop polls at a time. All attempts reuse
    /// one HttpClient with a 30 second timeout.
    /// </summary>
    private void StartCheckoutPolling(string sessionId, string pollToken)
    {
        billingPollCancel?.Cancel();
        billingPollCancel?.Dispose();
        billingPollCancel = new CancellationTokenSource();
        var stop = billingPollCancel.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var started = DateTime.UtcNow;
                while (!stop.IsCancellationRequested &&
                       DateTime.UtcNow - started < TimeSpan.FromMinutes(15))
                {
                    try
                    {
                        var convert = await RemoteBillingClient.ConvertCheckoutAsync(
                            sessionId, pollToken, http, CancellationToken.None).ConfigureAwait(false);
                        // A failed payment ends polling and shows the past-due text, releasing the
                        // activation lock.
                        if (convert.State == "payment_failed")
                        {
                            Application.Instance.AsyncInvoke(() =>
                            {
                                activatingLicense = false;
                                licenseStatusKey = "billing.statusPastDue";
                                if (!disposed) Render();
                            });
                            return;
                        }
                        // A key is installed and fresh status is fetched before the UI update, so
                        // the card shows the new plan together with the installed message.
                        if (convert.State == "completed" && !string.IsNullOrEmpty(convert.Key))
                        {
                            await RemoteConnection.InstallLicense(convert.Key!, CancellationToken.None)
                                .ConfigureAwait(false);
                            var info = await RemoteBillingClient.GetStatusAsync(CancellationToken.None)
                                .ConfigureAwait(false);
                            Application.Instance.AsyncInvoke(() =>
                            {
                                activatingLicense = false;
                                licenseInfo = info;
                                licenseStatusKey = "billing.licenseInstalled";
                                if (!disposed) Render();
                            });
                            return;
                        }
                    }
                    catch { /* transient */ }
                    // The delay observes the stop token, so cancelling wakes the loop at once; the
                    // resulting cancellation exception reaches the outer catch and ends the task
                    // quietly.
                    await Task.Delay(TimeSpan.FromSeconds(2), stop).ConfigureAwait(false);
                }
            }
            catch { /* cancelled */ }
        }, stop);
    }

    /// <summary>
    /// Rebuilt on every Render, so all controls here are new each time, and typed text survives
    /// only through fields such as billingEmail. The state line uses the first source that is
    /// present: the override key, then licenseInfo, then the configured flag. The buttons shown
    /// depend on whether a connection is configured and whether the license counts as stale.
    /// </summary>
    private Control BuildLicenseCard()
    {
        var configured = RemoteConnection.Configured;
        if (configured && !licenseStatusLoaded)
        {
            licenseStatusLoaded = true;
            RefreshLicenseStatusAsync();
        }

        var container = Col(8);
        container.Items.Add(Txt(T("license.title"), false, true));

        // state line
        string stateText;
        if (!string.IsNullOrEmpty(licenseStatusKey)) stateText = T(licenseStatusKey!);
        else if (licenseInfo is not null)
        {
            // Status is checked before plan. For example, Plan "trial" with Status "expired" shows
            // the expired text, not the trial days.
            var isStale = licenseInfo.Status is "expired" or "revoked";
            if (isStale) stateText = T("billing.statusExpired");
            else if (licenseInfo.Status == "past_due") stateText = T("billing.statusPastDue");
            else if (licenseInfo.Plan == "trial" || licenseInfo.Status == "trialing")
                stateText = T("billing.statusTrial", licenseInfo.DaysRemaining);
            else if (licenseInfo.Plan == "monthly")
                stateText = T("billing.statusMonthly",
                    DateTimeOffset.FromUnixTimeSeconds(licenseInfo.ExpiresAt).LocalDateTime.ToString("dd.MM.yyyy"));
            else stateText = T("license.active");
        }
        else stateText = T(configured ? "license.active" : "license.required");
        container.Items.Add(Txt(stateText, false));

        if (!string.IsNullOrWhiteSpace(licenseInfo?.Email))
            container.Items.Add(Txt(licenseInfo.Email!, true));

        // Subscribe is offered when nothing is configured, status is unknown, the plan is not
        // monthly (so trial users see it too), or the license is expired, revoked or past due.
        // Only an active monthly plan can reach the manage button.
        var stale = !configured || licenseInfo is null || licenseInfo.Plan != "monthly" ||
                    licenseInfo.Status is "expired" or "revoked" or "past_due";

        if (!configured)
        {
            billingEmailBox = new TextBox { Text = billingEmail, PlaceholderText = "name@company.com", Enabled = !activatingLicense };
            // Mirrors the box into a field because the box is recreated on the next Render.
            billingEmailBox.TextChanged += (_, _) => billingEmail = billingEmailBox.Text ?? "";
            container.Items.Add(Labeled(T("billing.email"), billingEmailBox)!);

            var startTrial = new Button { Text = T("billing.startTrial"), Enabled = !activatingLicense };
            startTrial.Click += (_, _) =>
            {
                if (activatingLicense) return;
                // Captured on the UI thread before the background task starts.
                var email = billingEmail;
                activatingLicense = true;
                licenseStatusKey = "license.connecting";
                // Renders immediately so the buttons appear disabled and the connecting text shows
                // while the request runs.
                Render();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var start = await RemoteBillingClient.StartTrialAsync(email, CancellationToken.None)
                            .ConfigureAwait(false);
                        // In checkout mode the browser opens and polling keeps activatingLicense
                        // true until it finishes. Otherwise the trial was granted directly, and
                        // only the status needs refreshing.
                        if (start.Mode == "checkout" && !string.IsNullOrEmpty(start.CheckoutUrl))
                        {
                            RemoteBillingClient.OpenBrowser(start.CheckoutUrl!);
                            Application.Instance.AsyncInvoke(() =>
                            {
                                licenseStatusKey = "billing.waitingCheckout";
                                if (!disposed) Render();
                            });
                            StartCheckoutPolling(start.SessionId!, start.PollToken!);
                        }
                        else
                        {
                            var info = await RemoteBillingClient.GetStatusAsync(CancellationToken.None)
                                .ConfigureAwait(false);
                            Application.Instance.AsyncInvoke(() =>
                            {
                                activatingLicense = false;
                                licenseInfo = info;
                                licenseStatusLoaded = true;
                                licenseStatusKey = "billing.trialStarted";
                                if (!disposed) Render();
                            });
                        }
                    }
                    catch (RemoteSeamException error)
                    {
                        // A RemoteSeamException supplies its own Reason as the text key; any other
                        // failure shows the generic unavailable text.
                        Application.Instance.AsyncInvoke(() =>
                        {
                            activatingLicense = false;
                            licenseStatusKey = error.Reason;
                            if (!disposed) Render();
                        });
                    }
                    catch
                    {
                        Application.Instance.AsyncInvoke(() =>
                        {
                            activatingLicense = false;
                            licenseStatusKey = "auto.remote.unavailable";
                            if (!disposed) Render();
                        });
                    }
                });
            };
            container.Items.Add(startTrial);
        }
        if (stale)
        {
            var subButton = new Button { Text = T("billing.subscribe"), Enabled = !activatingLicense };
            subButton.Click += (_, _) =>
            {
                if (activatingLicense) return;
                // Uses the typed email first, then the licensed account's email, then an empty
                // string.
                var email = string.IsNullOrWhiteSpace(billingEmail)
                    ? licenseInfo?.Email ?? ""
                    : billingEmail;
                activatingLicense = true;
                licenseStatusKey = "license.connecting";
                Render();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var start = await RemoteBillingClient
                            .CreateSubscriptionCheckoutAsync(email, CancellationToken.None)
                            .ConfigureAwait(false);
                        // Opens the browser to the checkout page and then waits for conversion
                        // through the same polling loop as the trial flow.
                        RemoteBillingClient.OpenBrowser(start.CheckoutUrl!);
                        Application.Instance.AsyncInvoke(() =>
                        {
                            licenseStatusKey = "billing.waitingCheckout";
                            if (!disposed) Render();
                        });
                        StartCheckoutPolling(start.SessionId!, start.PollToken!);
                    }
                    catch (RemoteSeamException error)
                    {
                        Application.Instance.AsyncInvoke(() =>
                        {
                            activatingLicense = false;
                            licenseStatusKey = error.Reason;
                            if (!disposed) Render();
                        });
                    }
                    catch
                    {
                        Application.Instance.AsyncInvoke(() =>
                        {
                            activatingLicense = false;
                            licenseStatusKey = "auto.remote.unavailable";
                            if (!disposed) Render();
                        });
                    }
                });
            };
            container.Items.Add(subButton);
        }
        else if (licenseInfo?.CanManageBilling == true)
        {
            // Opening the billing portal does not take the activation lock. Reasoned failures are
            // shown, and other failures are ignored.
            var manageButton = new Button { Text = T("billing.manage"), Enabled = !activatingLicense };
            manageButton.Click += (_, _) =>
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await RemoteBillingClient.OpenBillingPortalAsync(CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (RemoteSeamException error)
                    {
                        Application.Instance.AsyncInvoke(() =>
                        {
                            licenseStatusKey = error.Reason;
                            if (!disposed) Render();
                        });
                    }
                    catch { /* non-blocking */ }
                });
            };
            container.Items.Add(manageButton);
        }

        // Clearing the override key lets the state line fall back to licenseInfo. Render runs once
        // now and again when the fetch returns.
        if (configured)
        {
            var refreshButton = new Button { Text = T("billing.refresh"), Enabled = !activatingLicense };
            refreshButton.Click += (_, _) =>
            {
                licenseStatusKey = null;
                RefreshLicenseStatusAsync();
                Render();
            };
            container.Items.Add(refreshButton);
        }

        // The arrow shows whether the manual key section is open.
        var manualToggle = new Button { Text = (manualKeyOpen ? "▾ " : "▸ ") + T("billing.manualKeyToggle"), Enabled = !activatingLicense };
        manualToggle.Click += (_, _) => { manualKeyOpen = !manualKeyOpen; Render(); };
        container.Items.Add(manualToggle);

        if (manualKeyOpen)
        {
            // The key box and its button are recreated on each Render while the section is open,
            // and the fields point at the newest ones.
            licenseKeyBox = new PasswordBox { ToolTip = T("license.key"), Enabled = !activatingLicense };
            licenseActivate = new Button { Text = T(configured ? "license.replace" : "license.activate"), Enabled = !activatingLicense };
            licenseActivate.Click += (_, _) =>
            {
                // The key is taken and the box emptied as soon as the button is clicked.
                var key = licenseKeyBox.Text;
                licenseKeyBox.Text = "";
                if (activatingLicense) return;
                activatingLicense = true;
                licenseStatusKey = "license.connecting";
                Render();
                _ = Task.Run(async () =>
                {
                    // The outcome is chosen on the background thread and applied on the UI thread
                    // with the lock release; success shows the saved text.
                    string outcome;
                    try
                    {
                        await RemoteConnection.InstallLicense(key, CancellationToken.None).ConfigureAwait(false);
                        var info = await RemoteBillingClient.GetStatusAsync(CancellationToken.None)
                            .ConfigureAwait(false);
                        licenseInfo = info;
                        outcome = "license.saved";
                    }
                    catch (RemoteSeamException error) { outcome = error.Reason; }
                    catch { outcome = "auto.remote.unavailable"; }
                    Application.Instance.AsyncInvoke(() =>
                    {
                        activatingLicense = false;
                        licenseStatusKey = outcome;
                        if (!disposed) Render();
                    });
                });
            };
            container.Items.Add(Labeled(T("license.key"), licenseKeyBox)!);
            container.Items.Add(licenseActivate);
        }
        container.Items.Add(Txt(T("license.storageHint"), true));
        // Wraps the column in a card with 12 units of padding on both axes.
        return Card(container, CardBg, CardBorder, 12, 12);
    }

    internal uint CurrentSerial => serial;
    /// <summary>
    /// ??= creates each font on first access and reuses it afterwards.
    /// </summary>
    private static Font DefaultFont => defaultFont ??= SystemFonts.Default();
    private static Font BoldFont => boldFont ??= SystemFonts.Bold();
    private static Font Bold13Font => bold13Font ??= SystemFonts.Bold(13);
    private static Font Bold14Font => bold14Font ??= SystemFonts.Bold(14);

    /// <summary>
    /// Resets the remote queue position, advances the calculation id, and cancels and disposes the
    /// current token source. Nulling the source makes a repeated call only advance the id.
    /// </summary>
    private void CancelCalculation()
    {
        remoteQueuePosition = 0;
        calculationId++;
        calculationCancel?.Cancel();
        calculationCancel?.Dispose();
        calculationCancel = null;
    }

    /// <summary>
    /// Falls back to the WPF ActualWidth while Eto's Width is not yet positive; the result is 0 if
    /// neither is available.
    /// </summary>
    private double EffectiveWidth =>
        Width > 0 ? Width : (ControlObject as System.Windows.FrameworkElement)?.ActualWidth ?? 0;

    /// <summary>
    /// The panel's Content; Dispose detaches whatever it holds and retires both.
    /// </summary>
    private readonly Scrollable scroll = new() { Border = BorderType.None, ExpandContentWidth = true };
    /// <summary>
    /// Field values keyed by field id; Val returns the field's Default for any id not stored here.
    /// </summary>
    private readonly Dictionary<string, double> values = [];
    private readonly HashSet<string> invalid = [];
    private readonly WorkSession session = new();
    private PanelScreen screen = PanelScreen.Workspace;
    /// <summary>
    /// The constructor loads this preset's values.
    /// </summary>
    private string presetId = "cotton";
    private bool isDark = DetectDarkMode();
    private bool preserveBoundaries = true;
    private readonly Dictionary<string, ExpertMarkOptions> proMarkSettings = [];
    private readonly Dictionary<string, ExpertMaterialOptions> proMaterialSettings = [];
    private readonly Dictionary<string, ExpertToolOptions> proToolSettings = [];
    private readonly Dictionary<ProCategory, string> proToolEditors = [];
    private readonly Dictionary<string, string> proToolReports = [];
    private WorkingFamily[] workSet = [];
    private readonly TopologyOverlay topologyOverlay = new();
    private long contextRevision = -1;
    private Guid syncedAnchorId = Guid.Empty;
    private string tag = "";
    private string dxfPath = "", lastSavedDxfPath = "", dialogApprovedPath = "", proQuery = "";
    private object[] statusArgs = [];
    private double progressEstimatedSeconds = 1.5;

    /// <summary>
    /// Stores the serial, reads the language (default "auto") and the default DXF folder (default
    /// empty) from plugin settings, loads the starting preset and installs the scroll container.
    /// Resizing re-renders only when the width crosses the wide threshold.
    /// </summary>
    public PatternPanel(uint documentSerialNumber)
    {
        serial = documentSerialNumber;
        // The predicate is evaluated whenever the highlight runs and uses the same conditions as
        // QueuePatternHighlight.
        savedHighlight = new SavedPatternHighlight(() => Active && !busy && screen == PanelScreen.Workspace);
        language = LabPlugin.Instance.Settings.GetString("PanelLanguage", "auto");
        defaultDxfFolder = LabPlugin.Instance.Settings.GetString("DefaultDxfFolder", "");
        text = new PanelText(language);
        ResetPresetValues(PanelCatalog.Preset(presetId));
        Content = scroll;
        SizeChanged += (_, _) =>
        {
            using var probe = PanelDiagnostics.Measure(nameof(SizeChanged));
            // Widths of 390 and above count as wide. Render runs only when the comparison
            // disagrees with the stored flag, so resizing from 300 to 350 does nothing, while 389
            // to 390 rebuilds.
            var newWide = EffectiveWidth >= 390;
            if (wide != newWide) Render();
        };
    }

    /// <summary>
    /// Overwrites only stiffness, Poisson ratio, thickness and the boundary flag; other stored
    /// values are left as they are.
    /// </summary>
    private void ResetPresetValues(MaterialPreset preset)
    {
        values[PanelCatalog.Young.Id] = preset.YoungNPerM;
        values[PanelCatalog.Poisson.Id] = preset.Poisson;
        values[PanelCatalog.Thickness.Id] = preset.ThicknessMm;
        preserveBoundaries = preset.PreserveBoundaries;
    }

    /// <summary>
    /// Keeps the material's label and its Copy() result, and turns off use of saved materials.
    /// </summary>
    private void SelectCatalogMaterial(MaterialSettings material)
    {
        catalogMaterialName = material.Label;
        catalogMaterial = material.Copy();
        useSavedMaterials = false;
    }

    private double Val(PanelField field) => values.GetValueOrDefault(field.Id, field.Default);
    private string T(string key, params object[] args) => text.Get(key, args);
    /// <summary>
    /// True only while subscribed, bound to a document, and that document is Rhino's active one.
    /// </summary>
    private bool Active => attached && serial != 0 && RhinoDoc.ActiveDoc?.RuntimeSerialNumber == serial;

    /// <summary>
    /// Rebinds first if Rhino reports a different nonzero document. The attached guard makes
    /// repeated calls subscribe only once. Every handler added here must also be removed in
    /// Unsubscribe.
    /// </summary>
    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        if (documentSerialNumber != 0 && documentSerialNumber != serial) RebindDocument(documentSerialNumber);
        if (attached) return;
        attached = true;
        RhinoDoc.SelectObjects += Selected;
        RhinoDoc.DeselectObjects += Selected;
        RhinoDoc.DeselectAllObjects += Deselected;
        RhinoDoc.ActiveDocumentChanged += ActiveDocumentChanged;
        RhinoDoc.CloseDocument += Closing;
        RhinoDoc.AddRhinoObject += GeometryChanged;
        RhinoDoc.DeleteRhinoObject += GeometryChanged;
        RhinoDoc.UndeleteRhinoObject += GeometryChanged;
        RhinoDoc.ReplaceRhinoObject += Replaced;
        Command.UndoRedo += UndoRedo;
        RhinoDoc.ModifyObjectAttributes += AttributesChanged;
        RhinoDoc.LayerTableEvent += LayersChanged;
        Command.EndCommand += CommandEnded;
        RhinoApp.AppSettingsChanged += SettingsChanged;
        // Eto's application instance may be absent, so the handler is attached only when it
        // exists; Unsubscribe uses the same check.
        if (Eto.Forms.Application.Instance is not null)
            Eto.Forms.Application.Instance.IsActiveChanged += AppActiveChanged;
        PinFloatingHostWindow();
        QueueRefresh();
    }

    /// <summary>
    /// Both hiding and closing only unsubscribe; the panel keeps its document serial.
    /// </summary>
    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) => Unsubscribe();
    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument) => Unsubscribe();

    /// <summary>
    /// disposed is set first so pending AsyncInvoke callbacks skip Render. The content is then
    /// detached from the panel and the scroller before both are retired.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            disposed = true;
            Unsubscribe();
            Content = null;
            var oldContent = scroll.Content;
            scroll.Content = null;
            Retire(oldContent);
            Retire(scroll);
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns early when not attached, so repeated hide and close calls are harmless. It clears
    /// the overlays, cancels calculation and progress, and aborts pending dispatcher work before
    /// removing handlers.
    /// </summary>
    private void Unsubscribe()
    {
        if (!attached) return;
        attached = false;
        topologyOverlay.Clear();
        savedHighlight.Clear();
        CancelCalculation();
        // Advancing the epoch gives any later showing a new value.
        visibilityEpoch++;
        StopProgressTimer();
        update?.Abort();
        update = null;
        dispatch?.Abort();
        dispatch = null;
        refreshNeeded = false;
        busy = false;
        PanelActionCommand.Clear(serial);
        RhinoDoc.SelectObjects -= Selected;
        RhinoDoc.DeselectObjects -= Selected;
        RhinoDoc.DeselectAllObjects -= Deselected;
        RhinoDoc.ActiveDocumentChanged -= ActiveDocumentChanged;
        RhinoDoc.CloseDocument -= Closing;
        RhinoDoc.AddRhinoObject -= GeometryChanged;
        RhinoDoc.DeleteRhinoObject -= GeometryChanged;
        RhinoDoc.UndeleteRhinoObject -= GeometryChanged;
        RhinoDoc.ReplaceRhinoObject -= Replaced;
        Command.UndoRedo -= UndoRedo;
        RhinoDoc.ModifyObjectAttributes -= AttributesChanged;
        RhinoDoc.LayerTableEvent -= LayersChanged;
        Command.EndCommand -= CommandEnded;
        RhinoApp.AppSettingsChanged -= SettingsChanged;
        if (Eto.Forms.Application.Instance is not null)
            Eto.Forms.Application.Instance.IsActiveChanged -= AppActiveChanged;
    }

    /// <summary>
    /// Handles both select and deselect events, and ignores other documents.
    /// </summary>
    private void Selected(object? sender, RhinoObjectSelectionEventArgs e)
    {
        if (e.Document.RuntimeSerialNumber != serial) return;
        QueuePatternHighlight();
    }

    private void Deselected(object? sender, RhinoDeselectAllObjectsEventArgs e)
    {
        if (e.Document.RuntimeSerialNumber != serial) return;
        QueuePatternHighlight();
    }

    /// <summary>
    /// Coalesces events into one UI-thread callback. The conditions are checked again inside the
    /// callback because the panel may become inactive or busy before it runs.
    /// </summary>
    private void QueuePatternHighlight()
    {
        if (highlightQueued || !Active || busy || screen != PanelScreen.Workspace) return;
        highlightQueued = true;
        Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            highlightQueued = false;
            if (Active && !busy && screen == PanelScreen.Workspace)
            {
                savedHighlight.SyncSelection(RhinoDoc.FromRuntimeSerialNumber(serial));
            }
        });
    }

    /// <summary>
    /// An object event counts if either the object's document or the sending document matches the
    /// bound serial.
    /// </summary>
    private void GeometryChanged(object? sender, RhinoObjectEventArgs e)
    {
        if (e.TheObject?.Document?.RuntimeSerialNumber == serial || sender is RhinoDoc d && d.RuntimeSerialNumber == serial)
            ModelChanged();
    }
    private void Replaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (e.Document.RuntimeSerialNumber == serial) ModelChanged();
    }
    private void AttributesChanged(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (e.Document.RuntimeSerialNumber == serial) ModelChanged();
    }
    /// <summary>
    /// Layer edits matter only while topology display is on, and only modifications count; other
    /// layer events are ignored.
    /// </summary>
    private void LayersChanged(object? sender, LayerTableEventArgs e)
    {
        if (topologyDisplay != TopologyDisplay.Off && e.Document?.RuntimeSerialNumber == serial
            && e.EventType == LayerTableEventType.Modified)
            ModelChanged();
    }

    /// <summary>
    /// Setting serial to 0 makes Active false until PanelShown or an active-document change binds a
    /// new document.
    /// </summary>
    private void Closing(object? sender, DocumentEventArgs e)
    {
        if (e.Document.RuntimeSerialNumber != serial) return;
        StopProgressTimer();
        PanelActionCommand.Clear(serial);
        busy = false;
        serial = 0;
        ResetSessionState(true);
    }

    /// <summary>
    /// Returns early only when the serial is unchanged and a context already exists; otherwise the
    /// state is cleared. A refresh is queued only while subscribed and bound.
    /// </summary>
    internal void RebindDocument(uint newSerial)
    {
        if (newSerial == serial && context is not null) return;
        StopProgressTimer();
        PanelActionCommand.Clear(serial);
        busy = false;
        serial = newSerial;
        ResetSessionState(true);
        if (attached && serial != 0) QueueRefresh();
    }

    /// <summary>
    /// A missing document maps to 0. State resets only when the serial changes, but a refresh is
    /// queued whenever a document is bound.
    /// </summary>
    private void ActiveDocumentChanged(object? sender, DocumentEventArgs e)
    {
        var newSerial = e.Document?.RuntimeSerialNumber ?? 0;
        if (newSerial != serial)
        {
            StopProgressTimer();
            PanelActionCommand.Clear(serial);
            busy = false;
            serial = newSerial;
            ResetSessionState(true);
        }
        if (serial != 0) QueueRefresh();
    }
}
