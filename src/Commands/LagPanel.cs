/*
 * Hosts a web page in a Rhino panel and turns the page's requests into document edits, exports and
 * licence calls. The page asks for work by navigating to a URI with a reserved scheme:
 * OnDocumentLoading cancels that navigation, splits it into a command name and query values, and
 * runs HandleCommand on the UI thread. HandleCommand checks progress and licence state before
 * dispatching to a handler. Most handlers defer their work to RhinoApp.Idle through QueueOnIdle,
 * and replies go back through SendToPanel and ExecuteScriptInPanel, which skip a panel whose page
 * has not loaded. Feature edits read the object's user data, rebuild its polyline from panel JSON
 * and replace it inside an undo record while suppressObjectEvents is raised; file exports build a
 * snapshot on the UI thread, write temporary files on a worker thread and rename them on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using App.Contours;
using App.Resources;
using DxfExport;
using Eto.Forms;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace LandArchGrade.Commands;

/// <summary>
/// Panel tab hosting the settings page in a WebView and bridging its commands
/// into the document.
/// </summary>
[Guid("B8F84D2E-6C3A-4F17-9E5B-1A2D3C4E5F60")]
public class LagPanel : Panel, IPanel
{
    /// <summary>
    /// Registry of panels keyed by the document's runtime serial number. RegisterPanel overwrites
    /// the entry for a serial, UnregisterPanel removes an entry only when it still points to the
    /// calling panel, and GetActivePanel looks up the active document's serial here before falling
    /// back to the singleton.
    /// </summary>
    private static readonly Dictionary<uint, LagPanel> Instances = new Dictionary<uint, LagPanel>();

    /// <summary>
    /// Commands that HandleCommand refuses when LicenseManager reports no licence. Membership is
    /// exact, case-sensitive string equality on the command name taken from the URI path. Every
    /// command that HandleCommand sends to RunScriptCommand is in this set, along with several
    /// editing, export, region and material commands.
    /// </summary>
    private static readonly HashSet<string> LicensedCommands = new HashSet<string>
    {
        StringTable.GetString119(),
        StringTable.GetString120(),
        StringTable.GetString121(),
        StringTable.GetString122(),
        StringTable.GetString123(),
        StringTable.CachedString786(),
        StringTable.CachedString783(),
        StringTable.CachedString773(),
        StringTable.CachedString778(),
        StringTable.CachedString798(),
        StringTable.CachedString824(),
        StringTable.CachedString790(),
        StringTable.CachedString857(),
        StringTable.CachedString761(),
        StringTable.CachedString860(),
        StringTable.CachedString861(),
        StringTable.CachedString844(),
        StringTable.CachedString845(),
        StringTable.CachedString843(),
        StringTable.CachedString859(),
        StringTable.CachedString838(),
        StringTable.CachedString839(),
        StringTable.CachedString846(),
        StringTable.CachedString847(),
        StringTable.CachedString836(),
        StringTable.CachedString866(),
        StringTable.CachedString867(),
        StringTable.CachedString868(),
        StringTable.CachedString865(),
        StringTable.CachedString828(),
        StringTable.CachedString829(),
        StringTable.CachedString880(),
        StringTable.CachedString830(),
        StringTable.CachedString870(),
        StringTable.CachedString832(),
        StringTable.CachedString823(),
        StringTable.CachedString872(),
        StringTable.CachedString831(),
    };

    /// <summary>
    /// Write options used only by PushMaterials: camelCase property names, no indentation, and
    /// enums written as their names, so the page receives compact JSON.
    /// </summary>
    private static readonly JsonSerializerOptions s_materialEntryWriteOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Read options shared by UpsertMaterial and PatchRegion: property names match regardless of
    /// case, and enums are accepted either as names or as integer values.
    /// </summary>
    private static readonly JsonSerializerOptions s_materialEntryReadOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(namingPolicy: null, allowIntegerValues: true) },
    };

    /// <summary>
    /// Latest JSON per feature id waiting for FlushMaterialValues. A second value for the same id
    /// before the flush overwrites the first, so only the last edit per object is applied.
    /// </summary>
    private static readonly Dictionary<Guid, string> s_pendingMaterialValues = new Dictionary<Guid, string>();

    /// <summary>
    /// Created in the constructor and never replaced. ReleaseWebView disposes it but keeps the
    /// reference, so m_pageLoaded, not this field, tells whether the page can take scripts.
    /// </summary>
    private readonly WebView m_webView;
    /// <summary>
    /// Serial of the document this panel is registered for. Zero means unregistered, and
    /// RegisterPanel and UnregisterPanel both skip their work for it.
    /// </summary>
    private uint m_docSerial;
    /// <summary>
    /// Most recently constructed panel. GetActivePanel uses it when the registry cannot name a
    /// panel, and DisposeAllPanels uses it for a panel that was never registered.
    /// </summary>
    private static LagPanel s_instance;
    /// <summary>
    /// Raised around each document change this class makes and lowered in a finally block, so it is
    /// false again even when the change throws. It is internal and readable by other code.
    /// </summary>
    internal static bool suppressObjectEvents;
    /// <summary>
    /// True only while RunScriptCommand's RunScript call is on the stack. While it is set,
    /// SendToPanel drops messages and its already queued sends skip themselves.
    /// </summary>
    private static bool s_scriptRunning;
    /// <summary>
    /// Set when the page finishes loading and cleared by ReleaseWebView. SendToPanel,
    /// ExecuteScriptInPanel and IsDocumentReady all refuse to talk to a panel while it is false.
    /// </summary>
    private bool m_pageLoaded;
    /// <summary>
    /// Last value given to SetSelectionHighlight. Passing the same value again, including null,
    /// returns before a redraw is queued.
    /// </summary>
    internal static Guid? lastSelectionId;
    /// <summary>
    /// Object whose grips the panel has selected, or null. The three fields below use -1 or an
    /// empty array for "none". ClearSelectedGrips and SetSelectedGrips write all four fields
    /// together, and ApplyObjectJson moves them to the rebuilt object's id.
    /// </summary>
    internal static Guid? selectedObjectId;
    internal static int selectedGripIndex = -1;
    internal static int selectedSubIndex = -1;
    internal static int[] selectedGripIndices = Array.Empty<int>();
    /// <summary>
    /// Non-null while an ApplyPendingSettings call is subscribed to RhinoApp.Idle.
    /// QueueSettingsApply checks it so that repeated updates share one subscription.
    /// </summary>
    private static EventHandler s_settingsApplyHandler;
    /// <summary>
    /// Newest settings JSON not yet applied. A later update overwrites it before the idle handler
    /// reads it.
    /// </summary>
    private static string s_pendingSettingsJson;
    /// <summary>
    /// Non-null while a FlushMaterialValues run is queued. QueueMaterialValue subscribes a new one
    /// only when this is null.
    /// </summary>
    private static EventHandler s_materialFlushHandler;
    /// <summary>
    /// The UI thread checks and sets this flag and the worker task clears it, hence volatile. While
    /// it is true, RunAsyncOnce and ActivateLicense return without starting another licence call.
    /// </summary>
    private static volatile bool s_asyncBusy;
    /// <summary>
    /// Guard for RunGuarded: a call that arrives while another guarded action runs is dropped, not
    /// queued.
    /// </summary>
    private static volatile bool s_guardedActionRunning;

    /// <summary>
    /// Returns whichever panel was constructed last, or null after ReleaseWebView cleared it. This
    /// may be a panel for a document other than the active one.
    /// </summary>
    public static LagPanel GetInstance()
    {
        return s_instance;
    }

    private static void SetInstance(LagPanel panel)
    {
        s_instance = panel;
    }

    /// <summary>
    /// Sets itself as the singleton first, so GetInstance and GetActivePanel can find this panel
    /// before it is registered for a document. The page address comes from ResolvePageUri. The
    /// loading handler intercepts command navigations, and the loaded handler pushes the first
    /// state once the page is ready.
    /// </summary>
    public LagPanel()
    {
        SetInstance(this);
        Size = new Eto.Drawing.Size(500, 1000);
        m_webView = new WebView { Url = ResolvePageUri() };
        m_webView.DocumentLoading += OnDocumentLoading;
        m_webView.DocumentLoaded += OnDocumentLoaded;
        Content = m_webView;
    }

    /// <summary>
    /// Used when the host creates a panel for a specific document: the parameterless constructor
    /// runs first, then the panel is added to the registry.
    /// </summary>
    public LagPanel(uint documentSerialNumber) : this()
    {
        RegisterPanel(documentSerialNumber);
    }

    /// <summary>
    /// A zero serial leaves the panel unregistered. For a non-zero serial, any previous panel for
    /// the same document is replaced in the registry without being released.
    /// </summary>
    private void RegisterPanel(uint documentSerialNumber)
    {
        if (documentSerialNumber == 0)
        {
            return;
        }

        m_docSerial = documentSerialNumber;
        Instances[documentSerialNumber] = this;
    }

    /// <summary>
    /// Removes the entry only when it still refers to this panel, so a newer panel registered for
    /// the same serial keeps its place.
    /// </summary>
    private void UnregisterPanel()
    {
        if (m_docSerial != 0 && Instances.TryGetValue(m_docSerial, out var panel) && ReferenceEquals(panel, this))
        {
            Instances.Remove(m_docSerial);
        }
    }

    /// <summary>
    /// When the panel is shown for a different document, it moves its registry entry to the new
    /// serial. The sync, settings push and panel refresh run on every show. If the page has not
    /// loaded yet, SendToPanel drops the settings push, and OnDocumentLoaded repeats the same three
    /// steps once loading finishes.
    /// </summary>
    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        if (documentSerialNumber != 0 && documentSerialNumber != m_docSerial)
        {
            UnregisterPanel();
            RegisterPanel(documentSerialNumber);
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            LandArchGradePlugin.SyncDocumentState(doc);
            PushSettingsToPanel();
            LandArchGradePlugin.RefreshPanelState(doc);
        }
    }

    /// <summary>
    /// Hiding keeps the WebView and the registry entry, so showing the panel again does not reload
    /// the page.
    /// </summary>
    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
    }

    /// <summary>
    /// A panel closed on its own releases its WebView, which also unregisters it. A panel closed
    /// because its document is closing only leaves the registry and keeps its WebView.
    /// </summary>
    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
        if (!onCloseDocument)
        {
            ReleaseWebView();
            return;
        }
        UnregisterPanel();
    }

    public WebView GetWebView()
    {
        return m_webView;
    }

    /// <summary>
    /// Disposes the WebView and drops this panel from the registry.
    /// </summary>
    internal void ReleaseWebView()
    {
        // Handlers are removed before Dispose so that no further load event reaches this panel.
        // Any failure during disposal is swallowed, and the state below is still reset.
        try
        {
            var webView = m_webView;
            webView.DocumentLoading -= OnDocumentLoading;
            webView.DocumentLoaded -= OnDocumentLoaded;
            webView.Dispose();
        }
        catch
        {
            // best-effort cleanup during close/shutdown
        }

        // With the page marked unloaded, SendToPanel and ExecuteScriptInPanel ignore this panel
        // even though m_webView still holds the disposed object.
        m_pageLoaded = false;
        UnregisterPanel();

        // Clears the singleton only if it is this panel, so releasing an older panel does not hide
        // a newer one.
        if (GetInstance() == this)
        {
            SetInstance(null);
        }
    }

    /// <summary>
    /// Unlike UnregisterPanel, this removes the entry whichever panel it points to, and it does not
    /// release that panel's WebView.
    /// </summary>
    internal static void RemovePanelId(uint docSerialNumber)
    {
        Instances.Remove(docSerialNumber);
    }

    internal static void DisposeAllPanels()
    {
        // Iterate a snapshot: ReleaseWebView unregisters the panel.
        foreach (var instance in new List<LagPanel>(Instances.Values))
        {
            instance.ReleaseWebView();
        }

        // The singleton is released too, to cover a panel constructed without a document serial
        // and therefore absent from the registry.
        GetInstance()?.ReleaseWebView();
    }

    /// <summary>
    /// Resolves the settings page: the file beside the assembly if present, otherwise the fallback address.
    /// </summary>
    private static Uri ResolvePageUri()
    {
        // The page file is looked for in a folder next to the executing assembly, built from two
        // StringTable path segments.
        var path = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            StringTable.CachedString811(),
            StringTable.CachedString812());
        if (File.Exists(path))
        {
            // A rooted local path makes a file URI, so the page loads from disk. Otherwise the
            // address from StringTable is used.
            return new Uri(path);
        }
        return new Uri(StringTable.CachedString813());
    }

    /// <summary>
    /// m_pageLoaded is set before anything is sent, because SendToPanel and ExecuteScriptInPanel
    /// drop messages while it is false. The StringTable script runs in the page first, followed by
    /// the same document sync, settings push and panel refresh as in PanelShown.
    /// </summary>
    private void OnDocumentLoaded(object sender, WebViewLoadedEventArgs e)
    {
        m_pageLoaded = true;
        if (sender is WebView webView)
        {
            webView.ExecuteScript(StringTable.CachedString814());
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            LandArchGradePlugin.SyncDocumentState(doc);
            PushSettingsToPanel();
            LandArchGradePlugin.RefreshPanelState(doc);
        }
    }

    /// <summary>
    /// Navigations whose scheme matches the StringTable value, compared case-insensitively, are
    /// commands. Every other navigation is left alone and loads normally.
    /// </summary>
    private static void OnDocumentLoading(object sender, WebViewLoadingEventArgs e)
    {
        if (!string.Equals(e.Uri.Scheme, StringTable.CachedString815(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cancelling keeps the WebView on the current page, so the command URI only carries data.
        // For a URI whose path is "/a/b", TrimStart removes only the leading slash and the command
        // is "a/b". ParseQueryString URL-decodes the query into name/value pairs, and a missing
        // key later reads as null.
        e.Cancel = true;
        var command = e.Uri.AbsolutePath.TrimStart('/');
        var query = HttpUtility.ParseQueryString(e.Uri.Query);
        // Dispatch is marshalled to the UI thread and wrapped in RunWithGuard, with a label built
        // from the command name.
        RhinoApp.InvokeOnUiThread((Action)(() =>
            LandArchGradePlugin.RunWithGuard(
                StringTable.CachedString1163() + command + StringTable.CachedString1019(),
                () => HandleCommand(command, query))));
    }

    /// <summary>
    /// Checks run in a fixed order. While ProgressTracker reports a running operation, only the
    /// cancel command (the one that calls ProgressTracker.Cancel2) gets through. Licensed commands
    /// are then refused without a licence. Finally the command is compared with each name in turn.
    /// A name that matches nothing is ignored without a message, and query values the page left out
    /// arrive at the handlers as null.
    /// </summary>
    internal static void HandleCommand(string command, NameValueCollection query)
    {
        if (ProgressTracker.IsRunning && command != StringTable.CachedString816())
        {
            RhinoApp.WriteLine(StringTable.CachedString817() + command + StringTable.CachedString818());
            return;
        }

        if (LicensedCommands.Contains(command) && !LicenseManager.GetInstance().IsLicensed())
        {
            RhinoApp.WriteLine(StringTable.CachedString819());
            return;
        }

        // These thirteen names are passed unchanged to RunScriptCommand as Rhino command text.
        // Each is also in LicensedCommands, so the licence check above has already run for them.
        if (command == StringTable.GetString119() || command == StringTable.GetString120() ||
            command == StringTable.CachedString798() || command == StringTable.GetString121() ||
            command == StringTable.CachedString824() || command == StringTable.GetString122() ||
            command == StringTable.CachedString786() || command == StringTable.CachedString773() ||
            command == StringTable.CachedString778() || command == StringTable.GetString123() ||
            command == StringTable.CachedString783() || command == StringTable.CachedString790() ||
            command == StringTable.CachedString761())
        {
            RunScriptCommand(command);
        }
        else if (command == StringTable.CachedString857())
        {
            // The kind from the query is stored now, before the script is queued, because
            // RunScriptCommand only runs the script on the next idle.
            PromoteToTerrainCommand.SetSelectedKind(query[StringTable.CachedString881()]);
            RunScriptCommand(StringTable.CachedString857());
        }
        else if (command == StringTable.CachedString859()) RefreshTerrain();
        else if (command == StringTable.CachedString820())
            SelectGripsFromQuery(query[StringTable.CachedString882()], query[StringTable.CachedString884()], query[StringTable.CachedString885()], query[StringTable.CachedString886()]);
        else if (command == StringTable.CachedString821()) EvictAndActivateLicense(query[StringTable.CachedString890()]);
        else if (command == StringTable.CachedString822()) ActivateLicense(query[StringTable.CachedString890()]);
        else if (command == StringTable.CachedString823()) MoveRegionToTop(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString825()) ExportSettings();
        else if (command == StringTable.CachedString826()) ImportSettings();
        else if (command == StringTable.CachedString827()) SyncTerrainSelection();
        else if (command == StringTable.CachedString828()) UpsertMaterial(query[StringTable.CachedString883()]);
        else if (command == StringTable.CachedString829()) RemoveMaterial(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString830()) SetRegionName(query[StringTable.CachedString894()], query[StringTable.CachedString896()]);
        else if (command == StringTable.CachedString831()) SetRegionDisplayMode(query[StringTable.CachedString891()]);
        else if (command == StringTable.CachedString832()) ReorderRegions(query[StringTable.CachedString887()]);
        else if (command == StringTable.CachedString833()) ZoomToObject(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString834()) UpdateGeoReference(query);
        else if (command == StringTable.CachedString835()) SetDisplayToggle(query[StringTable.CachedString890()], query[StringTable.CachedString891()]);
        else if (command == StringTable.CachedString836()) QueueStairRefresh(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString837()) RefreshScene();
        else if (command == StringTable.CachedString838()) ExportDxf();
        else if (command == StringTable.CachedString839()) ExportIfc();
        else if (command == StringTable.CachedString840()) ShowGeoReference();
        else if (command == StringTable.CachedString841()) SetHighlightFromText(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString842()) RefreshUi();
        else if (command == StringTable.CachedString843()) QueueElevationOffset(query[StringTable.CachedString887()], query[StringTable.CachedString888()]);
        else if (command == StringTable.CachedString844()) DeleteObjects(query[StringTable.CachedString887()]);
        else if (command == StringTable.CachedString845()) UpdateAttributes(query[StringTable.CachedString887()], query[StringTable.CachedString883()]);
        else if (command == StringTable.CachedString846()) RunRhinoExport(query);
        else if (command == StringTable.CachedString847()) SetTerrainFlag(query[StringTable.CachedString889()]);
        else if (command == StringTable.CachedString848()) OpenSecondaryLink();
        else if (command == StringTable.CachedString849()) SaveTermsVersion(query[StringTable.CachedString892()]);
        else if (command == StringTable.CachedString850()) OpenPrimaryLink();
        else if (command == StringTable.CachedString851()) OpenExternal(StringTable.CachedString893());
        else if (command == StringTable.CachedString852()) SetHighlightFromText(null);
        else if (command == StringTable.CachedString853()) ResetDefaults();
        else if (command == StringTable.CachedString854()) SelectObjects(query[StringTable.CachedString887()]);
        else if (command == StringTable.CachedString855()) OpenTertiaryLink();
        else if (command == StringTable.CachedString856()) RemoveExistingTerrain();
        else if (command == StringTable.CachedString858()) ResetExportDefaults();
        else if (command == StringTable.CachedString860()) QueueMaterialValue(query[StringTable.CachedString882()], query[StringTable.CachedString883()]);
        else if (command == StringTable.CachedString861()) DeleteObject(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString862()) SelectObject(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString863()) QueueSettingsApply(query[StringTable.CachedString883()]);
        else if (command == StringTable.CachedString816()) ProgressTracker.Cancel2();
        else if (command == StringTable.CachedString864()) ValidateLicense();
        else if (command == StringTable.CachedString865()) PushMaterials();
        else if (command == StringTable.CachedString866()) QueueWallRefresh(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString867()) QueuePathRefresh(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString868()) QueueRampRefresh(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString869()) ShowObjectCount();
        else if (command == StringTable.CachedString870()) PatchRegion(query[StringTable.CachedString894()], query[StringTable.CachedString883()]);
        else if (command == StringTable.CachedString871()) HighlightRegions(query[StringTable.CachedString887()]);
        else if (command == StringTable.CachedString872()) MoveRegionToBottom(query[StringTable.CachedString882()]);
        else if (command == StringTable.CachedString873()) ResetRhinoExport();
        else if (command == StringTable.CachedString874()) BuildTerrain();
        else if (command == StringTable.CachedString875()) ShowRegionOverlay();
        else if (command == StringTable.CachedString876()) ResetIfcExport();
        else if (command == StringTable.CachedString877()) SelectMeshTerrainOnIdle();
        else if (command == StringTable.CachedString878()) SetTermsAccepted(query[StringTable.CachedString891()]);
        else if (command == StringTable.CachedString879()) DeactivateLicense();
        else if (command == StringTable.CachedString880()) SetRegionMaterial(query[StringTable.CachedString894()], query[StringTable.CachedString895()]);
    }

    /// <summary>
    /// Reads the material table from the document on every call, so the page always gets what is
    /// stored. The list is sent as one panel message wrapped between two StringTable fragments.
    /// Without an active document nothing is sent.
    /// </summary>
    private static void PushMaterials()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var json = JsonSerializer.Serialize<IReadOnlyList<MaterialTable.MaterialEntry>>(MaterialTable.Load(doc).Materials, s_materialEntryWriteOptions);
        SendToPanel(StringTable.CachedString897() + json + StringTable.GetString34());
    }

    /// <summary>
    /// The entry is parsed first; empty text or a literal JSON null returns quietly. If Upsert
    /// returns false, a message is printed and the stored table stays unchanged. Only a successful
    /// upsert saves, re-sends the whole list through PushMaterials and refreshes the region
    /// overlay. Only JsonException is caught here; other exceptions reach the caller's guard.
    /// </summary>
    private static void UpsertMaterial(string json)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || string.IsNullOrEmpty(json))
        {
            return;
        }

        try
        {
            var entry = JsonSerializer.Deserialize<MaterialTable.MaterialEntry>(json, s_materialEntryReadOptions);
            if (entry == null)
            {
                return;
            }

            var table = MaterialTable.Load(doc);
            if (!table.Upsert(entry))
            {
                RhinoApp.WriteLine(StringTable.CachedString898());
                return;
            }

            MaterialTable.Save(doc, table);
            PushMaterials();
            RegionOverlayConduit.Instance.Refresh(doc);
        }
        catch (JsonException exception)
        {
            RhinoApp.WriteLine(StringTable.CachedString899() + exception.Message);
        }
    }

    /// <summary>
    /// Nothing changes unless the id parses and the table's Remove succeeds. Regions still pointing
    /// at the removed id are then switched to MaterialTable.UntaggedId. The table is saved whether
    /// or not any region was retagged, and the panel and overlay are refreshed.
    /// </summary>
    private static void RemoveMaterial(string idText)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || !Guid.TryParse(idText, out var materialId))
        {
            return;
        }

        var table = MaterialTable.Load(doc);
        if (!table.Remove(materialId))
        {
            return;
        }

        int retagged = 0;
        foreach (var feature in TerrainFeatureManager.Instance.OtherFeatures)
        {
            // The double negation is plain equality: only regions whose RegionId equals the
            // removed material are retagged.
            if (feature.UserData is RegionData region && !(region.RegionId != materialId))
            {
                var rhinoObject = doc.Objects.Find(feature.Id);
                if (rhinoObject?.Geometry != null)
                {
                    // The change is made on a duplicate of the geometry and swapped in with
                    // Replace. The cast to Curve throws InvalidCastException for region geometry
                    // of any other type.
                    var geometry = rhinoObject.Geometry.Duplicate();
                    if (geometry.UserData.Find(typeof(RegionData)) is RegionData copy)
                    {
                        copy.RegionId = MaterialTable.UntaggedId;
                        doc.Objects.Replace(new ObjRef(doc, rhinoObject.Id), (Curve)geometry);
                        retagged++;
                    }
                }
            }
        }

        MaterialTable.Save(doc, table);
        if (retagged > 0)
        {
            // The count message appears only when at least one region was retagged.
            RhinoApp.WriteLine(StringTable.GetString22() + retagged + StringTable.CachedString900());
        }

        PushMaterials();
        RegionOverlayConduit.Instance.Refresh(doc);
    }

    /// <summary>
    /// The call ends without change when the id does not parse, names no object, or names an object
    /// without RegionData. A material value that is not a GUID, including null, is not an error: it
    /// clears the region's tag by assigning MaterialTable.UntaggedId.
    /// </summary>
    private static void SetRegionMaterial(string idText, string materialText)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        if (!Guid.TryParse(materialText, out var materialId))
        {
            materialId = MaterialTable.UntaggedId;
        }

        var rhinoObject = doc.Objects.Find(id);
        if (rhinoObject == null)
        {
            return;
        }

        // The document's geometry is not edited in place. The duplicate carries the new RegionId,
        // and Replace swaps it in.
        var geometry = rhinoObject.Geometry.Duplicate();
        if (!(geometry.UserData.Find(typeof(RegionData)) is RegionData region))
        {
            return;
        }

        region.RegionId = materialId;
        // Events are suppressed only around Replace. The finally lowers the flag even if Replace
        // throws, and RefreshObjects runs after the flag is lowered.
        suppressObjectEvents = true;
        try
        {
            doc.Objects.Replace(new ObjRef(doc, rhinoObject.Id), (Curve)geometry);
        }
        finally
        {
            suppressObjectEvents = false;
        }

        LandArchGradePlugin.RefreshObjects(doc, new[] { rhinoObject.Id });
        RegionOverlayConduit.Instance.Refresh(doc);
    }

    /// <summary>
    /// Same duplicate-and-replace pattern as SetRegionMaterial. A null name is stored as an empty
    /// string, and the region overlay is not refreshed here.
    /// </summary>
    private static void SetRegionName(string idText, string name)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        var rhinoObject = doc.Objects.Find(id);
        if (rhinoObject == null)
        {
            return;
        }

        var geometry = rhinoObject.Geometry.Duplicate();
        if (!(geometry.UserData.Find(typeof(RegionData)) is RegionData region))
        {
            return;
        }

        region.Name = name ?? string.Empty;
        suppressObjectEvents = true;
        try
        {
            doc.Objects.Replace(new ObjRef(doc, rhinoObject.Id), (Curve)geometry);
        }
        finally
        {
            suppressObjectEvents = false;
        }

        LandArchGradePlugin.RefreshObjects(doc, new[] { rhinoObject.Id });
    }

    /// <summary>
    /// The patch is parsed before the geometry is copied, so malformed JSON costs no duplicate.
    /// Every field is overwritten: a field the patch leaves out becomes an empty string or zero, so
    /// a value has to be sent every time to be kept.
    /// </summary>
    private static void PatchRegion(string idText, string json)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || string.IsNullOrEmpty(json))
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        var rhinoObject = doc.Objects.Find(id);
        if (rhinoObject == null)
        {
            return;
        }

        ObjectPatch patch;
        try
        {
            patch = JsonSerializer.Deserialize<ObjectPatch>(json, s_materialEntryReadOptions);
        }
        catch (JsonException exception)
        {
            RhinoApp.WriteLine(StringTable.CachedString901() + exception.Message);
            return;
        }

        if (patch == null)
        {
            return;
        }

        var geometry = rhinoObject.Geometry.Duplicate();
        if (!(geometry.UserData.Find(typeof(RegionData)) is RegionData region))
        {
            return;
        }

        // Patch fields land in differently named region fields: Label to Category, Height to
        // Tolerance, Pattern to Source, Finish to Label, MaterialId to Comment.
        // SerializeObjectData writes the same five region fields into its nested properties
        // object.
        region.Category = patch.Label ?? string.Empty;
        // Only a positive height is kept: 2.5 stays 2.5, while null, 0, -1 and NaN all become 0
        // (NaN > 0 is false).
        region.Tolerance = !patch.Height.HasValue || !(patch.Height.Value > 0d) ? 0d : patch.Height.Value;
        region.Source = patch.Pattern ?? string.Empty;
        region.Label = patch.Finish ?? string.Empty;
        region.Comment = patch.MaterialId ?? string.Empty;
        suppressObjectEvents = true;
        try
        {
            doc.Objects.Replace(new ObjRef(doc, rhinoObject.Id), (Curve)geometry);
        }
        finally
        {
            suppressObjectEvents = false;
        }

        LandArchGradePlugin.RefreshObjects(doc, new[] { rhinoObject.Id });
    }

    /// <summary>
    /// ParseGuidList drops malformed ids, so a list with no valid id passes an empty list to
    /// ReplaceAll. After the stored order changes, ApplyRegionOrder applies it to the document and
    /// the overlay is redrawn from the new order.
    /// </summary>
    private static void ReorderRegions(string idsText)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || string.IsNullOrEmpty(idsText))
        {
            return;
        }

        var ids = ParseGuidList(idsText);
        MaterialRegionOrder.ReplaceAll(doc, ids);
        LandArchGradePlugin.ApplyRegionOrder(doc);
        RegionOverlayConduit.Instance.Refresh(doc);
    }

    /// <summary>
    /// Same id parsing as ReorderRegions. An empty or all-invalid list still reaches Highlight, as
    /// an empty list.
    /// </summary>
    private static void HighlightRegions(string idsText)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || string.IsNullOrEmpty(idsText))
        {
            return;
        }

        var ids = ParseGuidList(idsText);
        RegionOverlayConduit.Instance.Highlight(doc, ids);
    }

    /// <summary>
    /// Shows the overlay without touching LandArchGradePlugin.RegionMode, unlike
    /// SetRegionDisplayMode.
    /// </summary>
    private static void ShowRegionOverlay()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        RegionOverlayConduit.Instance.Show(doc);
    }

    /// <summary>
    /// Moves one region to the top of the stored order and reapplies it. The bottom variant below
    /// differs only in the MaterialRegionOrder call.
    /// </summary>
    private static void MoveRegionToTop(string idText)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || !Guid.TryParse(idText, out var id))
        {
            return;
        }

        MaterialRegionOrder.MoveToTop(doc, id);
        LandArchGradePlugin.ApplyRegionOrder(doc);
        RegionOverlayConduit.Instance.Refresh(doc);
    }

    private static void MoveRegionToBottom(string idText)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || !Guid.TryParse(idText, out var id))
        {
            return;
        }

        MaterialRegionOrder.MoveToBottom(doc, id);
        LandArchGradePlugin.ApplyRegionOrder(doc);
        RegionOverlayConduit.Instance.Refresh(doc);
    }

    /// <summary>
    /// Any value other than the StringTable mode name, compared case-insensitively, selects Normal;
    /// null does too. A request for the current mode returns before anything is drawn. The mode is
    /// stored even without an active document; in that case Show receives null and the redraw is
    /// skipped.
    /// </summary>
    private static void SetRegionDisplayMode(string modeText)
    {
        var doc = RhinoDoc.ActiveDoc;
        var mode = string.Equals(modeText, StringTable.CachedString902(), StringComparison.OrdinalIgnoreCase)
            ? LandArchGradePlugin.RegionHighlightMode.Highlighted
            : LandArchGradePlugin.RegionHighlightMode.Normal;
        if (LandArchGradePlugin.RegionMode == mode)
        {
            return;
        }

        LandArchGradePlugin.RegionMode = mode;
        if (mode == LandArchGradePlugin.RegionHighlightMode.Highlighted)
        {
            RegionOverlayConduit.Instance.Show(doc);
        }
        else
        {
            RegionOverlayConduit.Instance.Clear();
        }

        doc?.Views.Redraw();
    }

    /// <summary>
    /// Scripts run on the next idle, not inside the navigation handler. RunScript's second argument
    /// turns echo off. While the script runs, s_scriptRunning makes SendToPanel drop messages, and
    /// the finally clears the flag even if the script throws.
    /// </summary>
    private static void RunScriptCommand(string script)
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            s_scriptRunning = true;
            try
            {
                RhinoApp.RunScript(script, false);
            }
            finally
            {
                s_scriptRunning = false;
            }
        }, StringTable.GetString18());
    }

    /// <summary>
    /// False whenever GetActivePanel finds no panel, for example when several panels are registered
    /// and none belongs to the active document.
    /// </summary>
    internal static bool IsDocumentReady()
    {
        return GetActivePanel()?.m_pageLoaded ?? false;
    }

    /// <summary>
    /// The active document's serial picks its panel from the registry. With no match, more than one
    /// registered panel is ambiguous and yields null. With zero or one entries the singleton is
    /// returned, so with no active document (serial 0) and a single registered panel the result is
    /// GetInstance(), not a registry lookup.
    /// </summary>
    private static LagPanel GetActivePanel()
    {
        uint serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u;
        if (serial != 0 && Instances.TryGetValue(serial, out var panel))
        {
            return panel;
        }

        if (Instances.Count > 1)
        {
            return null;
        }

        return GetInstance();
    }

    /// <summary>
    /// Resets all four grip fields to their "nothing selected" values: null id, -1 indices and an
    /// empty array.
    /// </summary>
    internal static void ClearSelectedGrips()
    {
        selectedObjectId = null;
        selectedGripIndex = -1;
        selectedSubIndex = -1;
        selectedGripIndices = Array.Empty<int>();
    }

    /// <summary>
    /// A null index array becomes an empty array, so SelectGrips can read Length without a null
    /// check.
    /// </summary>
    internal static void SetSelectedGrips(Guid objectId, int gripIndex, int subIndex, int[] gripIndices = null)
    {
        selectedObjectId = objectId;
        selectedGripIndex = gripIndex;
        selectedSubIndex = subIndex;
        selectedGripIndices = gripIndices ?? Array.Empty<int>();
    }

    /// <summary>
    /// Only a change of id queues a redraw. The field itself is the state, and setting the same id
    /// again does nothing.
    /// </summary>
    internal static void SetSelectionHighlight(Guid? objectId)
    {
        if (objectId == lastSelectionId)
        {
            return;
        }

        lastSelectionId = objectId;
        RhinoApp.Idle += QueueOnIdle(() => RhinoDoc.ActiveDoc?.Views.Redraw(), StringTable.GetString18());
    }

    /// <summary>
    /// Calls from another thread are re-posted to the UI thread. A message sent while a script
    /// command runs, or while no loaded panel can be found, is discarded, not held back. Accepted
    /// messages still wait for the next idle, and the queued action checks s_scriptRunning again
    /// because a script may have started in between.
    /// </summary>
    public static void SendToPanel(string message)
    {
        if (RhinoApp.InvokeRequired)
        {
            RhinoApp.InvokeOnUiThread((Action)(() => SendToPanel(message)));
            return;
        }

        if (s_scriptRunning || GetActivePanel()?.m_pageLoaded != true)
        {
            return;
        }

        var pending = message;
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            if (s_scriptRunning)
            {
                return;
            }
            ExecuteScriptInPanel(pending);
        }, StringTable.GetString18());
    }

    public static void ExecuteScriptInPanel(string script)
    {
        if (RhinoApp.InvokeRequired)
        {
            RhinoApp.InvokeOnUiThread((Action)(() => ExecuteScriptInPanel(script)));
            return;
        }

        var panel = GetActivePanel();
        if (panel == null || !panel.m_pageLoaded)
        {
            return;
        }

        var webView = panel.m_webView;
        var encoded = JsonSerializer.Serialize(script);
        try
        {
            // Script errors are logged with the inner exception's message when there is one, and
            // never propagate to the caller.
            webView.ExecuteScript(StringTable.CachedString903() + encoded + StringTable.GetString255());
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine(StringTable.CachedString904() + (exception.InnerException?.Message ?? exception.Message));
        }
    }

    /// <summary>
    /// Sends one message that combines the serialized settings, the unit abbreviation of the active
    /// document (meters when there is no document) and a theme name chosen from the host's dark
    /// mode. Like every SendToPanel message, it is lost if the page has not loaded.
    /// </summary>
    public static void PushSettingsToPanel()
    {
        string settings = PluginSettings.Instance.SerializeForUI();
        string unit = PluginSettings.GetUnitAbbreviation(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters);
        string theme = Rhino.Runtime.HostUtils.RunningInDarkMode ? StringTable.GetString4() : StringTable.GetString3();
        SendToPanel(StringTable.CachedString905() + settings + StringTable.CachedString906() + unit + StringTable.CachedString907() + theme + StringTable.GetString6());
    }

    /// <summary>
    /// Coalesces bursts: the newest JSON replaces any pending one, and only the first call
    /// subscribes a handler. Three updates before the next idle apply only the third, once. Empty
    /// input returns without touching the pending value.
    /// </summary>
    private static void QueueSettingsApply(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return;
        }

        s_pendingSettingsJson = json;
        if (s_settingsApplyHandler != null)
        {
            return;
        }

        s_settingsApplyHandler = ApplyPendingSettings;
        RhinoApp.Idle += s_settingsApplyHandler;
    }

    /// <summary>
    /// Unsubscribes and clears both fields before applying, so a settings update that arrives
    /// during ApplyFromUI schedules a fresh run. When ApplyFromUI reports true the document is
    /// recalculated; otherwise only the views redraw.
    /// </summary>
    private static void ApplyPendingSettings(object sender, EventArgs e)
    {
        RhinoApp.Idle -= s_settingsApplyHandler;
        s_settingsApplyHandler = null;
        var json = s_pendingSettingsJson;
        s_pendingSettingsJson = null;
        if (string.IsNullOrEmpty(json))
        {
            return;
        }

        var doc = RhinoDoc.ActiveDoc;
        if (PluginSettings.Instance.ApplyFromUI(json))
        {
            LandArchGradePlugin.Recalculate(doc, false);
            return;
        }

        doc?.Views.Redraw();
    }

    /// <summary>
    /// Runs on idle in this order: reset, send the defaults to the page, reload the feature manager
    /// from the active document, then recalculate.
    /// </summary>
    private static void ResetDefaults()
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            PluginSettings.Instance.ResetDefaults();
            PushSettingsToPanel();
            TerrainFeatureManager.Instance.LoadDocument(RhinoDoc.ActiveDoc);
            LandArchGradePlugin.Recalculate(RhinoDoc.ActiveDoc, false);
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Resets only the export defaults and re-sends settings; the document is not recalculated.
    /// </summary>
    private static void ResetExportDefaults()
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            PluginSettings.Instance.ResetExportDefaults();
            PushSettingsToPanel();
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Re-sends the settings on the next idle without changing anything.
    /// </summary>
    private static void RefreshUi()
    {
        RhinoApp.Idle += QueueOnIdle(PushSettingsToPanel, StringTable.GetString18());
    }

    /// <summary>
    /// The temporary file sits in the target's folder with the target's extension, so the later
    /// File.Move stays on the same volume. Its name is a StringTable prefix plus a fresh GUID in a
    /// StringTable format, so separate runs do not collide.
    /// </summary>
    private static string CreateTempPath(string path)
    {
        var dir = Path.GetDirectoryName(path);
        var name = StringTable.CachedString908() + Guid.NewGuid().ToString(StringTable.CachedString909()) + Path.GetExtension(path);
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// Deletes only the temporary side of each pair. A file already moved to its final path no
    /// longer exists under its temporary name and is skipped. Errors are swallowed so that cleanup
    /// never hides the original failure.
    /// </summary>
    private static void DeleteTempFiles(ExportPlan plan)
    {
        foreach (var (tempPath, _) in plan.PendingCommits)
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // cleanup is best-effort
            }
        }
    }

    /// <summary>
    /// Always reports on the UI thread. Cancellation is logged and completed with
    /// SendCompletion(true, 0, 0, null). Any other exception is completed with
    /// SendCompletion(false, 0, 1, ...), with its message as the only reason.
    /// </summary>
    private static void ReportExportError(string title, Exception exception)
    {
        RhinoApp.InvokeOnUiThread((Action)(() =>
        {
            if (exception is OperationCanceledException)
            {
                RhinoApp.WriteLine(StringTable.GetString22() + title + StringTable.CachedString1164());
                ProgressTracker.SendCompletion(true, 0, 0, null);
                return;
            }

            RhinoApp.WriteLine(StringTable.GetString22() + title + StringTable.CachedString1165() + exception.Message);
            ProgressTracker.SendCompletion(false, 0, 1, new List<string> { exception.Message });
        }));
    }

    /// <summary>
    /// Opens a save dialog on idle, builds the export snapshot on the UI thread, then
    /// writes the files in the background and commits them on the UI thread.
    /// </summary>
    private static void RunFileDialogExport(
        string dialogTitle,
        Action<SaveFileDialog> configureDialog,
        Func<RhinoDoc, ModelSnapshot> buildSnapshot,
        Action<ModelSnapshot, string, CancellationToken, ExportPlan> writeFile)
    {
        // The dialog is opened from an idle callback, not from inside the navigation handler that
        // delivered the command.
        RhinoApp.Idle += QueueOnIdle(
            () => RunExport(dialogTitle, configureDialog, buildSnapshot, writeFile),
            StringTable.GetString18());
    }

    private static void RunExport(
        string dialogTitle,
        Action<SaveFileDialog> configureDialog,
        Func<RhinoDoc, ModelSnapshot> buildSnapshot,
        Action<ModelSnapshot, string, CancellationToken, ExportPlan> writeFile)
    {
        // With no active document there is no dialog and no progress state.
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        // If TryStart refuses, nothing is shown. Every exit path below ends the progress state:
        // through Finish when the dialog is cancelled, or through SendCompletion in the commit
        // step or in ReportExportError.
        if (!ProgressTracker.TryStart(dialogTitle, false, out var cancellationToken))
        {
            return;
        }

        try
        {
            LandArchGradePlugin.CaptureExportFlyoverSelection(doc);

            var dialog = new SaveFileDialog();
            configureDialog(dialog);
            // Cancelling the dialog ends the progress state with Finish, not SendCompletion, so
            // nothing is reported as completed.
            if (dialog.ShowDialog((Window)null) != DialogResult.Ok)
            {
                ProgressTracker.Finish();
                return;
            }

            var path = dialog.FileName;
            // The snapshot is built here on the UI thread, where the document can be read. The
            // worker only sees the snapshot and the chosen path.
            var snapshot = buildSnapshot(doc);

            Task.Run(() =>
            {
                // The plan collects temporary/final path pairs and skip data from writeFile, so
                // the UI-thread commit and the cleanup know which files exist.
                var plan = new ExportPlan();
                try
                {
                    writeFile(snapshot, path, cancellationToken, plan);
                    // Drops the lambda's reference to the snapshot once writing is done, before
                    // the commit is queued.
                    snapshot = null;
                }
                catch (Exception exception)
                {
                    // A write failure deletes the temporary files written so far; no final file is
                    // touched.
                    DeleteTempFiles(plan);
                    ReportExportError(dialogTitle, exception);
                    return;
                }

                RhinoApp.InvokeOnUiThread((Action)(() =>
                {
                    try
                    {
                        // A cancel that arrives after writing but before the commit still aborts
                        // it: the throw lands in the catch below, which deletes the temporary
                        // files and reports cancellation.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each pair replaces any existing file at its final path. If a move fails
                        // midway, the pairs before it are already committed and stay, and
                        // DeleteTempFiles then finds only the remaining temporary files.
                        foreach (var (tempPath, finalPath) in plan.PendingCommits)
                        {
                            if (File.Exists(finalPath))
                            {
                                File.Delete(finalPath);
                            }

                            File.Move(tempPath, finalPath);
                            RhinoApp.WriteLine(StringTable.GetString22() + dialogTitle + StringTable.CachedString1166() + finalPath);
                        }

                        if (plan.ObjectsSkipped > 0)
                        {
                            RhinoApp.WriteLine(
                                StringTable.GetString22() + dialogTitle + StringTable.CachedString1167() + plan.ObjectsSkipped +
                                StringTable.CachedString516());
                        }

                        // The completion carries the skip count and reasons written by the
                        // exporter. With nothing skipped, the count is 0 and the skip message
                        // above is not printed.
                        ProgressTracker.SendCompletion(false, 0, plan.ObjectsSkipped, plan.SkipReasons);
                    }
                    catch (Exception exception)
                    {
                        DeleteTempFiles(plan);
                        ReportExportError(dialogTitle, exception);
                    }
                }));
            });
        }
        catch (Exception exception)
        {
            // Catches failures from the dialog, the snapshot build or the task start, so the
            // progress state started by TryStart is still completed.
            ReportExportError(dialogTitle, exception);
        }
    }

    /// <summary>
    /// The settings are cloned once, when the command arrives. That clone feeds both the snapshot's
    /// export flags and the writer, so both see the same settings object.
    /// </summary>
    private static void ExportDxf()
    {
        var settings = PluginSettings.Instance.Export.Clone();
        RunFileDialogExport(
            StringTable.CachedString910(),
            ConfigureDxfDialog,
            doc => ModelSnapshotFactory.BuildSnapshot(doc, DxfExporter.BuildExportFlags(settings)),
            (snapshot, path, token, plan) => WriteDxf(settings, snapshot, path, token, plan));
    }

    /// <summary>
    /// Runs on the worker thread. The main document takes the progress sub-range (0.05, 0.8). A
    /// sections document is built only when at least one of the four section options is on, with
    /// sub-range (0.85, 0.1), and 0.97 is reported just before saving. The skip count and reasons
    /// go straight into the plan through the out arguments.
    /// </summary>
    private static void WriteDxf(PluginSettings.ExportSettings settings, ModelSnapshot snapshot, string path, CancellationToken token, ExportPlan plan)
    {
        var progress = ProgressTracker.Reporter;
        var document = DxfExporter.BuildDocument(snapshot, settings, token, ProgressExtensions.ToSubRange(progress, 0.05, 0.8), out plan.ObjectsSkipped, out plan.SkipReasons);
        netDxf.DxfDocument sections = null;
        string sectionsPath = null;
        if (settings.IncludeWallRollouts || settings.IncludeStairSections || settings.IncludeRampSections || settings.IncludePathSections)
        {
            sections = SectionExporter.CreateDocument(snapshot, settings, token, ProgressExtensions.ToSubRange(progress, 0.85, 0.1));
            // A null sections document means no second file. Otherwise its path uses the main
            // path's folder and base name plus a StringTable suffix, so site.dxf yields a sibling
            // file named site followed by that suffix.
            if (sections != null)
            {
                var dir = Path.GetDirectoryName(path);
                var name = Path.GetFileNameWithoutExtension(path);
                sectionsPath = Path.Combine(dir, name + StringTable.CachedString1168());
            }
        }

        progress.Report(new ProgressUpdate(0.97, StringTable.CachedString1169()));
        // Cancellation is checked before each save, so a cancelled run writes no further files.
        // Each save goes to a temporary path and is recorded for the UI-thread commit, main file
        // first.
        token.ThrowIfCancellationRequested();
        var tempPath = CreateTempPath(path);
        document.Save(tempPath);
        plan.PendingCommits.Add((tempPath, path));
        if (sections != null)
        {
            token.ThrowIfCancellationRequested();
            var sectionsTempPath = CreateTempPath(sectionsPath);
            sections.Save(sectionsTempPath);
            plan.PendingCommits.Add((sectionsTempPath, sectionsPath));
        }
    }

    /// <summary>
    /// Same flow as ExportDxf, using a clone of the IFC export settings for both the snapshot flags
    /// and the writer.
    /// </summary>
    private static void ExportIfc()
    {
        var settings = PluginSettings.Instance.IfcExport.Clone();
        RunFileDialogExport(
            StringTable.CachedString911(),
            ConfigureIfcDialog,
            doc => ModelSnapshotFactory.BuildSnapshot(doc, IfcExporter.GetExportFlags(settings)),
            (snapshot, path, token, plan) => WriteIfc(settings, snapshot, path, token, plan));
    }

    /// <summary>
    /// Two stages run on the worker thread: ExportModel with sub-range (0.05, 0.55) feeds
    /// BuildDatabase with sub-range (0.6, 0.3). 0.95 is reported before the single file is written
    /// to a temporary path.
    /// </summary>
    private static void WriteIfc(PluginSettings.IfcExportSettings settings, ModelSnapshot snapshot, string path, CancellationToken token, ExportPlan plan)
    {
        var progress = ProgressTracker.Reporter;
        var database = IfcModelBuilder.BuildDatabase(
            IfcExporter.ExportModel(snapshot, settings, token, ProgressExtensions.ToSubRange(progress, 0.05, 0.55)),
            token,
            ProgressExtensions.ToSubRange(progress, 0.6, 0.3));
        progress.Report(new ProgressUpdate(0.95, StringTable.CachedString1170()));
        token.ThrowIfCancellationRequested();
        var tempPath = CreateTempPath(path);
        database.WriteFile(tempPath);
        plan.PendingCommits.Add((tempPath, path));
    }

    /// <summary>
    /// One file filter for DXF; the IFC dialog below offers two.
    /// </summary>
    private static void ConfigureDxfDialog(SaveFileDialog dialog)
    {
        dialog.Title = StringTable.CachedString1126();
        dialog.Filters.Add(new FileFilter(StringTable.CachedString1127(), StringTable.CachedString1128()));
    }

    private static void ConfigureIfcDialog(SaveFileDialog dialog)
    {
        dialog.Title = StringTable.CachedString1129();
        dialog.Filters.Add(new FileFilter(StringTable.CachedString1130(), StringTable.CachedString1131()));
        dialog.Filters.Add(new FileFilter(StringTable.CachedString1132(), StringTable.CachedString1133()));
    }

    /// <summary>
    /// The mode is read from the query now, and the export itself waits for idle. A null query
    /// yields a null mode, which counts as the non-replace mode.
    /// </summary>
    private static void RunRhinoExport(NameValueCollection query)
    {
        var mode = query?[StringTable.CachedString912()];
        RhinoApp.Idle += QueueOnIdle(() => RunRhinoExport(mode), StringTable.GetString18());
    }

    /// <summary>
    /// Unlike the file exports, this runs entirely on the UI thread. While the export runs, Escape
    /// cancels it through ProgressTracker.Cancel2, and the handler is removed in the outer finally.
    /// SendCompletion always runs with the result's fields; if Export throws, result is still the
    /// default instance created before the try.
    /// </summary>
    private static void RunRhinoExport(string mode)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        if (!ProgressTracker.TryStart(StringTable.CachedString815(), true, out var token))
        {
            return;
        }

        var result = new SelectionOptions();
        EventHandler onEscape = CancelOnEscape;
        RhinoApp.EscapeKeyPressed += onEscape;
        try
        {
            LandArchGradePlugin.CaptureExportFlyoverSelection(doc);
            // Replace mode, matched case-insensitively, first deletes previously tagged objects
            // inside the same undo record. A single undo therefore restores them and removes the
            // new output together.
            bool replace = string.Equals(mode, StringTable.CachedString1171(), StringComparison.OrdinalIgnoreCase);
            string undoName = replace ? StringTable.CachedString1173() : StringTable.CachedString1172();
            uint undoRecord = doc.BeginUndoRecord(undoName);
            try
            {
                int deleted = 0;
                if (replace)
                {
                    deleted = TerrainExporter.DeleteTaggedObjects(doc);
                }

                var settings = PluginSettings.Instance.RhinoExport.Clone();
                result = TerrainExporter.Export(doc, settings, token, ProgressTracker.Reporter);
                doc.Views.Redraw();
                // Exactly one summary is printed: the IsEnabled branch comes first, then a
                // non-zero Columns, then a non-zero deletion count, then the plain count.
                if (result.IsEnabled)
                {
                    RhinoApp.WriteLine(StringTable.CachedString1174() + result.Rows + StringTable.CachedString1175());
                }
                else if (result.Columns > 0)
                {
                    RhinoApp.WriteLine(StringTable.CachedString1176() + result.Rows + StringTable.CachedString1177() + result.Columns + StringTable.CachedString1178());
                }
                else if (deleted > 0)
                {
                    RhinoApp.WriteLine(StringTable.CachedString1179() + deleted + StringTable.CachedString1180() + result.Rows + StringTable.CachedString1181());
                }
                else
                {
                    RhinoApp.WriteLine(StringTable.CachedString1176() + result.Rows + StringTable.CachedString1182());
                }
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine(StringTable.CachedString1183() + exception.Message);
        }
        finally
        {
            RhinoApp.EscapeKeyPressed -= onEscape;
            ProgressTracker.SendCompletion(result.IsEnabled, result.Rows, result.Columns, result.Names);
        }
    }

    /// <summary>
    /// Subscribed to RhinoApp.EscapeKeyPressed only for the duration of RunRhinoExport.
    /// </summary>
    private static void CancelOnEscape(object sender, EventArgs e)
    {
        ProgressTracker.Cancel2();
    }

    /// <summary>
    /// The count is taken on idle (zero without a document) and sent wrapped in two StringTable
    /// fragments.
    /// </summary>
    private static void ShowObjectCount()
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            int count = doc != null ? TerrainExporter.CountTaggedObjects(doc) : 0;
            SendToPanel(StringTable.CachedString1134() + count + StringTable.GetString34());
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Same pattern as ResetExportDefaults, for the Rhino export settings; the next method does the
    /// same for IFC.
    /// </summary>
    private static void ResetRhinoExport()
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            PluginSettings.Instance.ResetRhinoExportDefaults();
            PushSettingsToPanel();
        }, StringTable.GetString18());
    }

    private static void ResetIfcExport()
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            PluginSettings.Instance.ResetIfcExportDefaults();
            PushSettingsToPanel();
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Parsing uses the invariant culture with NumberStyles.Float. "1.5" gives 1.5, while "1,5"
    /// fails because thousands separators are not allowed and, like a missing key, gives 0.
    /// </summary>
    private static double ReadQueryDouble(NameValueCollection query, string key)
    {
        if (!double.TryParse(query[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return 0d;
        }
        return value;
    }

    /// <summary>
    /// The query collection is read when the idle action runs. Every value that fails to parse
    /// becomes 0, including ScaleFactor, so a missing scale is saved as zero. The EPSG code uses
    /// int.TryParse with the current culture, unlike the doubles.
    /// </summary>
    private static void UpdateGeoReference(NameValueCollection query)
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            var geoReference = new GeoReference
            {
                EpsgCode = int.TryParse(query[StringTable.CachedString1184()], out var epsg) ? epsg : 0,
                OriginEasting = ReadQueryDouble(query, StringTable.CachedString1185()),
                OriginNorthing = ReadQueryDouble(query, StringTable.CachedString1186()),
                RotationDegrees = ReadQueryDouble(query, StringTable.CachedString917()),
                ScaleFactor = ReadQueryDouble(query, StringTable.CachedString1187()),
            };
            GeoReference.SaveToDocument(doc, geoReference);
        }, StringTable.GetString18());
    }

    /// <summary>
    /// The five values are formatted with the invariant culture into a StringTable format string,
    /// so decimals always use a period whatever the user's locale.
    /// </summary>
    private static void ShowGeoReference()
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            var geoReference = GeoReference.LoadFromDocument(doc);
            SendToPanel(string.Format(
                CultureInfo.InvariantCulture,
                StringTable.CachedString1135(),
                geoReference.EpsgCode,
                geoReference.OriginEasting,
                geoReference.OriginNorthing,
                geoReference.RotationDegrees,
                geoReference.ScaleFactor));
        }, StringTable.GetString18());
    }

    private static void ExportSettings()
    {
        RhinoApp.Idle += QueueOnIdle(ExportSettingsToFile, StringTable.GetString18());
    }

    /// <summary>
    /// Cancelling the dialog leaves everything unchanged; otherwise the current settings are
    /// written to the chosen file.
    /// </summary>
    private static void ExportSettingsToFile()
    {
        var dialog = new SaveFileDialog
        {
            Title = StringTable.CachedString1136(),
            FileName = StringTable.CachedString1137(),
        };
        dialog.Filters.Add(new FileFilter(StringTable.CachedString1138(), StringTable.CachedString1139()));
        if (dialog.ShowDialog((Window)null) != DialogResult.Ok)
        {
            return;
        }

        PluginSettings.Instance.ExportTo(dialog.FileName);
    }

    private static void ImportSettings()
    {
        RhinoApp.Idle += QueueOnIdle(ImportSettingsFromFile, StringTable.GetString18());
    }

    /// <summary>
    /// After importing, the steps follow the ResetDefaults order with a terrain refresh added: push
    /// to the page, reload features, refresh terrain, recalculate.
    /// </summary>
    private static void ImportSettingsFromFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = StringTable.CachedString1140(),
        };
        dialog.Filters.Add(new FileFilter(StringTable.CachedString1138(), StringTable.CachedString1139()));
        if (dialog.ShowDialog((Window)null) != DialogResult.Ok)
        {
            return;
        }

        PluginSettings.Instance.ImportFrom(dialog.FileName);
        PushSettingsToPanel();
        TerrainFeatureManager.Instance.LoadDocument(RhinoDoc.ActiveDoc);
        LandArchGradePlugin.RefreshTerrain();
        LandArchGradePlugin.Recalculate(RhinoDoc.ActiveDoc, false);
    }

    /// <summary>
    /// The feature manager is reloaded only when it holds a different document than the active one.
    /// The document state is then synced, and terrain is refreshed and recalculated.
    /// </summary>
    private static void RefreshScene()
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            if (doc.RuntimeSerialNumber != TerrainFeatureManager.Instance.DocSerialNumber)
            {
                TerrainFeatureManager.Instance.LoadDocument(doc);
            }

            LandArchGradePlugin.SyncDocumentState(doc);
            LandArchGradePlugin.RefreshTerrain();
            LandArchGradePlugin.Recalculate(doc, false);
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Refreshes and recalculates terrain without the document sync or feature reload that
    /// RefreshScene does.
    /// </summary>
    private static void RefreshTerrain()
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            LandArchGradePlugin.RefreshTerrain();
            LandArchGradePlugin.Recalculate(doc, false);
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Splits on commas, trims each part and keeps only the parts that parse as GUIDs; order and
    /// duplicates are kept. For "g1, junk, ,g2" with g1 and g2 valid GUIDs, the result is [g1, g2].
    /// Null or empty text gives an empty list.
    /// </summary>
    private static List<Guid> ParseGuidList(string text)
    {
        var list = new List<Guid>();
        if (string.IsNullOrEmpty(text))
        {
            return list;
        }

        foreach (var part in text.Split(','))
        {
            if (Guid.TryParse(part.Trim(), out var id))
            {
                list.Add(id);
            }
        }
        return list;
    }

    /// <summary>
    /// Ids are parsed now and applied on idle. The selection is always cleared first, so an empty
    /// list deselects everything, and ids with no object are skipped.
    /// </summary>
    private static void SelectObjects(string idsText)
    {
        var ids = ParseGuidList(idsText);
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            suppressObjectEvents = true;
            try
            {
                doc.Objects.UnselectAll();
                foreach (var id in ids)
                {
                    doc.Objects.FindId(id)?.Select(true);
                }
                doc.Views.Redraw();
            }
            finally
            {
                suppressObjectEvents = false;
            }
        }, StringTable.GetString18());
    }

    /// <summary>
    /// An empty list returns before anything is queued. All deletions share one undo record.
    /// RefreshObjects runs after the record is closed, with the full list, including ids that were
    /// not found.
    /// </summary>
    private static void DeleteObjects(string idsText)
    {
        var ids = ParseGuidList(idsText);
        if (ids.Count == 0)
        {
            return;
        }

        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString1188());
            try
            {
                foreach (var id in ids)
                {
                    doc.Objects.Delete(id, true);
                }
                doc.Views.Redraw();
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }

            LandArchGradePlugin.RefreshObjects(doc, ids);
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Nothing is queued when no id parses or the JSON is empty; the patch is applied on idle.
    /// </summary>
    private static void UpdateAttributes(string idsText, string json)
    {
        var ids = ParseGuidList(idsText);
        if (ids.Count == 0 || string.IsNullOrEmpty(json))
        {
            return;
        }

        RhinoApp.Idle += QueueOnIdle(() => UpdateAttributes(ids, json), StringTable.GetString18());
    }

    /// <summary>
    /// For each feature, the current state from SerializeObjectData is merged with the patch at the
    /// top level only, and the result is rebuilt through ApplyObjectJson. A patch key replaces the
    /// whole value: current {"a":1,"b":{"x":1}} with patch {"b":{"y":2}} merges to
    /// {"a":1,"b":{"y":2}}. Objects that are not features are skipped. A malformed or non-object
    /// patch throws, and the finally still closes the undo record.
    /// </summary>
    private static void UpdateAttributes(List<Guid> ids, string json)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var changed = new List<Guid>();
        suppressObjectEvents = true;
        uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString1189());
        try
        {
            foreach (var objectId in ids)
            {
                var rhinoObject = doc.Objects.FindId(objectId);
                if (rhinoObject == null)
                {
                    continue;
                }

                string current = SerializeObjectData(rhinoObject);
                if (current == null)
                {
                    continue;
                }

                using (var currentDocument = JsonDocument.Parse(current))
                {
                    var merged = new Dictionary<string, object>();
                    foreach (var property in currentDocument.RootElement.EnumerateObject())
                    {
                        // Clone detaches each value from its JsonDocument, which is disposed at
                        // the end of the using block.
                        merged[property.Name] = property.Value.Clone();
                    }

                    using (var patchDocument = JsonDocument.Parse(json))
                    {
                        foreach (var property in patchDocument.RootElement.EnumerateObject())
                        {
                            merged[property.Name] = property.Value.Clone();
                        }

                        var mergedJson = JsonSerializer.Serialize(merged);
                        // Both the old id and the id ApplyObjectJson returns are recorded, so
                        // RefreshObjects also sees a replacement id, or Guid.Empty after a failed
                        // rebuild.
                        changed.Add(objectId);
                        changed.Add(ApplyObjectJson(objectId, mergedJson));
                    }
                }
            }

            // Reselection uses the ids passed in, not the ids ApplyObjectJson returned.
            doc.Objects.UnselectAll();
            foreach (var objectId in ids)
            {
                doc.Objects.FindId(objectId)?.Select(true);
            }
            doc.Views.Redraw();
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
            suppressObjectEvents = false;
        }

        LandArchGradePlugin.RefreshObjects(doc, changed);
    }

    /// <summary>
    /// Returns the id to refresh, or Guid.Empty when the object is not a feature, is not a
    /// polyline, or its offset polyline has fewer than two points. Spot heights move by a
    /// translation of (0, 0, offset) unless their SpotHeightData is hidden. Polyline features are
    /// rebuilt with every vertex raised. A feature that IsLocked reports as locked keeps its id and
    /// is not moved.
    /// </summary>
    private static Guid OffsetObjectElevation(RhinoDoc doc, RhinoObject rhinoObject, double offset)
    {
        Guid id = rhinoObject.Id;
        string kind = TerrainFeatureManager.ClassifyObject(rhinoObject);
        if (kind == null)
        {
            return Guid.Empty;
        }

        if (kind == StringTable.GetString14())
        {
            if ((rhinoObject.Geometry.UserData.Find(typeof(SpotHeightData)) as SpotHeightData)?.IsHidden ?? false)
            {
                return id;
            }

            var xform = Transform.Translation(0d, 0d, offset);
            // deleteOriginal is true, so the point is moved rather than copied. The method returns
            // the id it was given.
            doc.Objects.Transform(new ObjRef(doc, id), xform, true);
            return id;
        }

        if (!(rhinoObject.Geometry is PolylineCurve curve))
        {
            return Guid.Empty;
        }

        if (IsLocked(rhinoObject))
        {
            return id;
        }

        var points = OffsetPoints(curve, offset);
        if (points.Count < 2)
        {
            return Guid.Empty;
        }

        var moved = new PolylineCurve(points);
        // The new curve is built from points alone, so the feature's user data is copied onto it
        // by hand.
        CopyTerrainUserData(curve, moved);
        doc.Objects.Replace(new ObjRef(doc, id), moved);
        return id;
    }

    /// <summary>
    /// Looks for the feature types in the listed order, copies the first one present onto the
    /// target and returns; later types are not looked for. Array fields are cloned so that the new
    /// curve does not share arrays with the old user data. If none of the types is present, the
    /// target gets nothing.
    /// </summary>
    private static void CopyTerrainUserData(GeometryBase source, GeometryBase target)
    {
        foreach (var type in new[] { typeof(BreakLineData), typeof(BoundaryData), typeof(HoleData), typeof(PadData), typeof(WallData), typeof(StairData), typeof(PathData), typeof(RampData), typeof(RegionData) })
        {
            var userData = source.UserData.Find(type);
            if (userData == null)
            {
                continue;
            }

            if (userData is RegionData region)
            {
                // Regions use CreateCopy and paths use Duplicate. The other types are copied
                // property by property below, so a property added to one of those classes has to
                // be added here as well.
                target.UserData.Add(region.CreateCopy());
                return;
            }

            if (userData is BreakLineData breakLine)
            {
                target.UserData.Add(new BreakLineData(breakLine.Name, breakLine.Group)
                {
                    IsEnabled = breakLine.IsEnabled,
                    IsVisible = breakLine.IsVisible,
                    Indices = breakLine.Indices != null ? (int[])breakLine.Indices.Clone() : null,
                });
                return;
            }

            if (userData is BoundaryData boundary)
            {
                target.UserData.Add(new BoundaryData(boundary.Name, boundary.Group)
                {
                    IsEnabled = boundary.IsEnabled,
                    IsVisible = boundary.IsVisible,
                    Indices = boundary.Indices != null ? (int[])boundary.Indices.Clone() : null,
                });
                return;
            }

            if (userData is HoleData hole)
            {
                target.UserData.Add(new HoleData(hole.Name, hole.Group)
                {
                    IsEnabled = hole.IsEnabled,
                    IsVisible = hole.IsVisible,
                    Indices = hole.Indices != null ? (int[])hole.Indices.Clone() : null,
                });
                return;
            }

            if (userData is PadData pad)
            {
                target.UserData.Add(new PadData(pad.Name, pad.Group)
                {
                    IsEnabled = pad.IsEnabled,
                    IsVisible = pad.IsVisible,
                    Indices = pad.Indices != null ? (int[])pad.Indices.Clone() : null,
                });
                return;
            }

            if (userData is WallData wall)
            {
                var copy = new WallData
                {
                    MaterialName = wall.MaterialName,
                    TextureName = wall.TextureName,
                    WallThickness = wall.WallThickness,
                    WallHeight = wall.WallHeight,
                    Offset = wall.Offset,
                    IsVisible = wall.IsVisible,
                    IsInterior = wall.IsInterior,
                    HasStartCap = wall.HasStartCap,
                    HasEndCap = wall.HasEndCap,
                    IsCurved = wall.IsCurved,
                    IsClosed = wall.IsClosed,
                    Profile = wall.Profile != null ? (double[])wall.Profile.Clone() : null,
                    Path = wall.Path != null ? (double[])wall.Path.Clone() : null,
                    PointIndices = wall.PointIndices != null ? (int[])wall.PointIndices.Clone() : null,
                    SegmentIndices = wall.SegmentIndices != null ? (int[])wall.SegmentIndices.Clone() : null,
                    FaceIndices = wall.FaceIndices != null ? (int[])wall.FaceIndices.Clone() : null,
                };
                target.UserData.Add(copy);
                return;
            }

            if (userData is StairData stair)
            {
                target.UserData.Add(new StairData
                {
                    Name = stair.Name,
                    Material = stair.Material,
                    RiserHeight = stair.RiserHeight,
                    Width = stair.Width,
                    Length = stair.Length,
                    Landing = stair.Landing,
                    TreadDepth = stair.TreadDepth,
                    IsEnabled = stair.IsEnabled,
                    HasHandrail = stair.HasHandrail,
                    HasStringer = stair.HasStringer,
                });
                return;
            }

            if (userData is PathData path)
            {
                target.UserData.Add(path.Duplicate());
                return;
            }

            if (userData is RampData ramp)
            {
                target.UserData.Add(new RampData
                {
                    ProfileName = ramp.ProfileName,
                    Notes = ramp.Notes,
                    IncludeStart = ramp.IncludeStart,
                    IncludeEnd = ramp.IncludeEnd,
                    Width = ramp.Width,
                    Rise = ramp.Rise,
                    MaxGrade = ramp.MaxGrade,
                    LandingLength = ramp.LandingLength,
                    Smooth = ramp.Smooth,
                    Closed = ramp.Closed,
                    SlopeFactor = ramp.SlopeFactor,
                    Reversed = ramp.Reversed,
                    Tolerance = ramp.Tolerance,
                    Offset = ramp.Offset,
                    Layer = ramp.Layer,
                    Material = ramp.Material,
                    Radius = ramp.Radius,
                    Margin = ramp.Margin,
                    Enabled = ramp.Enabled,
                });
            }
            return;
        }
    }

    /// <summary>
    /// Builds a new list and leaves the curve unchanged. With offset 0.5, vertex (1, 2, 3) becomes
    /// (1, 2, 3.5). A null curve yields an empty list, which the caller treats as a failed offset.
    /// </summary>
    private static List<Point3d> OffsetPoints(PolylineCurve curve, double offset)
    {
        if (curve == null)
        {
            return new List<Point3d>();
        }

        var points = new List<Point3d>(curve.PointCount);
        for (int i = 0; i < curve.PointCount; i++)
        {
            var point = curve.Point(i);
            points.Add(new Point3d(point.X, point.Y, point.Z + offset));
        }
        return points;
    }

    /// <summary>
    /// Each feature type keeps its lock flag in a different field: IsHidden for spot heights;
    /// IsEnabled for break lines, boundaries, holes and pads; HasStartCap for walls; HasHandrail
    /// for stairs; ShowGrid for paths; IncludeStart for ramps. SerializeObjectData writes these
    /// same fields under one shared JSON key, and ApplyObjectJson reads them back as its locked
    /// value. Types are checked in the order shown and the first one present decides; with none
    /// present the object is not locked.
    /// </summary>
    private static bool IsLocked(RhinoObject rhinoObject)
    {
        var geometry = rhinoObject.Geometry;
        if (geometry.UserData.Find(typeof(SpotHeightData)) is SpotHeightData spot)
        {
            return spot.IsHidden;
        }
        if (geometry.UserData.Find(typeof(BreakLineData)) is BreakLineData breakLine)
        {
            return breakLine.IsEnabled;
        }
        if (geometry.UserData.Find(typeof(BoundaryData)) is BoundaryData boundary)
        {
            return boundary.IsEnabled;
        }
        if (geometry.UserData.Find(typeof(HoleData)) is HoleData hole)
        {
            return hole.IsEnabled;
        }
        if (geometry.UserData.Find(typeof(PadData)) is PadData pad)
        {
            return pad.IsEnabled;
        }
        if (geometry.UserData.Find(typeof(WallData)) is WallData wall)
        {
            return wall.HasStartCap;
        }
        if (geometry.UserData.Find(typeof(StairData)) is StairData stair)
        {
            return stair.HasHandrail;
        }
        if (geometry.UserData.Find(typeof(PathData)) is PathData path)
        {
            return path.ShowGrid;
        }
        return geometry.UserData.Find(typeof(RampData)) is RampData ramp && ramp.IncludeStart;
    }

    /// <summary>
    /// Before anything is queued, this rejects empty input, an offset that does not parse with the
    /// invariant culture, and an offset of exactly zero. The ids are parsed later, when the idle
    /// action runs.
    /// </summary>
    private static void QueueElevationOffset(string idsText, string offsetText)
    {
        if (string.IsNullOrEmpty(idsText) || string.IsNullOrEmpty(offsetText))
        {
            return;
        }

        if (!double.TryParse(offsetText, NumberStyles.Float, CultureInfo.InvariantCulture, out var offset))
        {
            return;
        }

        if (offset == 0d)
        {
            return;
        }

        RhinoApp.Idle += QueueOnIdle(() => ApplyElevationOffset(idsText, offset), StringTable.GetString18());
    }

    /// <summary>
    /// Runs as one undo record with object events suppressed. An object with selected grips has
    /// only those vertices moved, and its grips are reselected afterwards. Any other object is
    /// moved whole and reselected, under its new id when the move returned one. Both the old and
    /// the new ids go to RefreshObjects.
    /// </summary>
    private static void ApplyElevationOffset(string idsText, double offset)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var ids = ParseGuidList(idsText);
        if (ids.Count == 0)
        {
            return;
        }

        var changed = new List<Guid>();
        suppressObjectEvents = true;
        uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString913());
        try
        {
            var reselect = new List<Guid>();
            Dictionary<Guid, HashSet<int>> gripSelections = null;
            foreach (var id in ids)
            {
                var rhinoObject = doc.Objects.FindId(id);
                if (rhinoObject == null)
                {
                    continue;
                }

                var grips = rhinoObject.GetGrips();
                HashSet<int> selectedGrips = null;
                if (grips != null)
                {
                    for (int i = 0; i < grips.Length; i++)
                    {
                        // IsSelected returns an int, and any non-zero value counts as selected.
                        if (grips[i].IsSelected(false) != 0)
                        {
                            selectedGrips ??= new HashSet<int>();
                            selectedGrips.Add(i);
                        }
                    }
                }

                if (selectedGrips != null)
                {
                    changed.Add(id);
                    changed.Add(OffsetSelectedGrips(doc, rhinoObject, selectedGrips, offset));
                    reselect.Add(id);
                    gripSelections ??= new Dictionary<Guid, HashSet<int>>();
                    gripSelections[id] = selectedGrips;
                }
                else
                {
                    var newId = OffsetObjectElevation(doc, rhinoObject, offset);
                    changed.Add(id);
                    changed.Add(newId);
                    reselect.Add(newId != Guid.Empty ? newId : id);
                }
            }

            // The selection is rebuilt after all moves. Grip-edited objects get their grips turned
            // on and the same grip indices reselected; the other objects are selected as whole
            // objects.
            doc.Objects.UnselectAll();
            foreach (var id in reselect)
            {
                var rhinoObject = doc.Objects.FindId(id);
                if (rhinoObject == null)
                {
                    continue;
                }

                if (gripSelections != null && gripSelections.TryGetValue(id, out var gripIndices))
                {
                    rhinoObject.GripsOn = true;
                    var grips = rhinoObject.GetGrips();
                    if (grips != null)
                    {
                        for (int i = 0; i < grips.Length; i++)
                        {
                            if (gripIndices.Contains(i))
                            {
                                grips[i].Select(true);
                            }
                        }
                    }
                }
                else
                {
                    rhinoObject.Select(true);
                }
            }

            doc.Views.Redraw();
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
            suppressObjectEvents = false;
        }

        LandArchGradePlugin.RefreshObjects(doc, changed);
    }

    /// <summary>
    /// Grip index i is taken to be polyline vertex i. For four vertices with grips {1, 2} selected
    /// and offset 0.5, vertices 1 and 2 rise by 0.5 and vertices 0 and 3 stay. Non-features,
    /// non-polylines and locked features are returned unchanged. Spot heights move whole through
    /// OffsetObjectElevation, keeping the original id if that call returns Guid.Empty.
    /// </summary>
    private static Guid OffsetSelectedGrips(RhinoDoc doc, RhinoObject rhinoObject, HashSet<int> selectedGrips, double offset)
    {
        string kind = TerrainFeatureManager.ClassifyObject(rhinoObject);
        if (kind == null)
        {
            return rhinoObject.Id;
        }

        if (kind == StringTable.GetString14())
        {
            var newId = OffsetObjectElevation(doc, rhinoObject, offset);
            return newId != Guid.Empty ? newId : rhinoObject.Id;
        }

        if (!(rhinoObject.Geometry is PolylineCurve curve))
        {
            return rhinoObject.Id;
        }

        if (IsLocked(rhinoObject))
        {
            return rhinoObject.Id;
        }

        var points = new List<Point3d>(curve.PointCount);
        for (int i = 0; i < curve.PointCount; i++)
        {
            var point = curve.Point(i);
            points.Add(selectedGrips.Contains(i) ? new Point3d(point.X, point.Y, point.Z + offset) : point);
        }

        var moved = new PolylineCurve(points);
        CopyTerrainUserData(curve, moved);
        doc.Objects.Replace(new ObjRef(doc, rhinoObject.Id), moved);
        return rhinoObject.Id;
    }

    /// <summary>
    /// Returns the handler built by LandArchGradePlugin.RunOnIdle; callers add it to RhinoApp.Idle
    /// themselves.
    /// </summary>
    private static EventHandler QueueOnIdle(Action action, string label = "Deferred action")
    {
        return LandArchGradePlugin.RunOnIdle(action, label);
    }

    /// <summary>
    /// Serializes a terrain feature's geometry and settings for the panel; null when
    /// the object is not a terrain feature.
    /// </summary>
    public static string SerializeObjectData(RhinoObject rhinoObject)
    {
        // Null input and objects that TerrainFeatureManager does not classify both return null,
        // which UpdateAttributes uses to skip non-features.
        if (rhinoObject == null)
        {
            return null;
        }

        string kind = TerrainFeatureManager.ClassifyObject(rhinoObject);
        if (kind == null)
        {
            return null;
        }

        var data = new Dictionary<string, object>();
        data[StringTable.CachedString882()] = rhinoObject.Id.ToString();
        var curve = rhinoObject.Geometry as Curve;

        // Spot heights write their location rounded to six decimals. Missing SpotHeightData gives
        // the StringTable default label and note and an unlocked flag.
        if (kind == StringTable.GetString14())
        {
            var location = ((Point)rhinoObject.Geometry).Location;
            var spot = rhinoObject.Geometry.UserData.Find(typeof(SpotHeightData)) as SpotHeightData;
            data[StringTable.CachedString881()] = StringTable.GetString14();
            data[StringTable.CachedString896()] = spot?.Label ?? StringTable.GetString128();
            data[StringTable.CachedString914()] = spot?.Note ?? StringTable.GetString128();
            data[StringTable.CachedString915()] = spot?.IsHidden ?? false;
            data[StringTable.CachedString917()] = Math.Round(location.Z, 6);
            data[StringTable.CachedString918()] = Math.Round(location.X, 6);
            data[StringTable.CachedString919()] = Math.Round(location.Y, 6);
        }
        else if (kind == StringTable.GetString277())
        {
            var breakLine = rhinoObject.Geometry.UserData.Find(typeof(BreakLineData)) as BreakLineData;
            WriteCurveData(data, StringTable.GetString277(), curve, breakLine?.Name, breakLine?.Group);
            data[StringTable.CachedString915()] = breakLine?.IsEnabled ?? false;
            data[StringTable.CachedString920()] = breakLine?.IsVisible ?? false;
            // Indices are written only when non-empty, so ApplyObjectJson falls back to the stored
            // indices when the key is absent.
            if (breakLine?.Indices != null && breakLine.Indices.Length != 0)
            {
                data[StringTable.CachedString921()] = breakLine.Indices;
            }
        }
        else if (kind == StringTable.GetString275())
        {
            var boundary = rhinoObject.Geometry.UserData.Find(typeof(BoundaryData)) as BoundaryData;
            WriteCurveData(data, StringTable.GetString275(), curve, boundary?.Name, boundary?.Group);
            data[StringTable.CachedString915()] = boundary?.IsEnabled ?? false;
            data[StringTable.CachedString920()] = boundary?.IsVisible ?? false;
            data[StringTable.CachedString922()] = boundary?.IsLegacy ?? false;
            if (boundary?.Indices != null && boundary.Indices.Length != 0)
            {
                data[StringTable.CachedString921()] = boundary.Indices;
            }
        }
        else if (kind == StringTable.GetString276())
        {
            var hole = rhinoObject.Geometry.UserData.Find(typeof(HoleData)) as HoleData;
            WriteCurveData(data, StringTable.GetString276(), curve, hole?.Name, hole?.Group);
            data[StringTable.CachedString915()] = hole?.IsEnabled ?? false;
            data[StringTable.CachedString920()] = hole?.IsVisible ?? false;
            if (hole?.Indices != null && hole.Indices.Length != 0)
            {
                data[StringTable.CachedString921()] = hole.Indices;
            }
        }
        else if (kind == StringTable.GetString281())
        {
            var pad = rhinoObject.Geometry.UserData.Find(typeof(PadData)) as PadData;
            WriteCurveData(data, StringTable.GetString281(), curve, pad?.Name, pad?.Group);
            data[StringTable.CachedString915()] = pad?.IsEnabled ?? false;
            data[StringTable.CachedString920()] = pad?.IsVisible ?? false;
            if (pad?.Indices != null && pad.Indices.Length != 0)
            {
                data[StringTable.CachedString921()] = pad.Indices;
            }
        }
        else if (kind == StringTable.GetString278())
        {
            // Missing WallData is serialized as a default WallData, not as null. Stored lengths
            // are in meters and are multiplied by MetersToDocScale for the page; ApplyObjectJson
            // multiplies them back by DocToMetersScale. If MetersToDocScale returns 1000, a stored
            // thickness of 0.2 is shown as 200.
            var wall = rhinoObject.Geometry.UserData.Find(typeof(WallData)) as WallData ?? new WallData();
            double scale = PluginSettings.MetersToDocScale();
            WriteCurveData(data, StringTable.GetString278(), curve, wall.MaterialName, wall.TextureName);
            data[StringTable.CachedString915()] = wall.HasStartCap;
            data[StringTable.CachedString920()] = wall.HasEndCap;
            data[StringTable.CachedString923()] = wall.WallThickness * scale;
            data[StringTable.CachedString924()] = wall.WallHeight * scale;
            data[StringTable.CachedString925()] = wall.Offset * scale;
            data[StringTable.CachedString926()] = wall.IsVisible;
            data[StringTable.CachedString927()] = wall.IsInterior;
            data[StringTable.CachedString928()] = wall.IsCurved;
            data[StringTable.CachedString929()] = wall.IsClosed;
            if (wall.Profile != null && wall.Profile.Length != 0)
            {
                data[StringTable.CachedString930()] = wall.Profile;
            }
            if (wall.Path != null && wall.Path.Length != 0)
            {
                data[StringTable.CachedString931()] = wall.Path;
            }
            if (wall.PointIndices != null && wall.PointIndices.Length != 0)
            {
                data[StringTable.CachedString932()] = wall.PointIndices;
            }
            if (wall.SegmentIndices != null && wall.SegmentIndices.Length != 0)
            {
                data[StringTable.CachedString933()] = wall.SegmentIndices;
            }
            if (wall.FaceIndices != null && wall.FaceIndices.Length != 0)
            {
                data[StringTable.CachedString934()] = wall.FaceIndices;
            }
        }
        else if (kind == StringTable.GetString282())
        {
            // Stair lengths are scaled like wall lengths, but Landing is written unscaled.
            var stair = rhinoObject.Geometry.UserData.Find(typeof(StairData)) as StairData ?? new StairData();
            double scale = PluginSettings.MetersToDocScale();
            WriteCurveData(data, StringTable.GetString282(), curve, stair.Name, stair.Material);
            data[StringTable.CachedString915()] = stair.HasHandrail;
            data[StringTable.CachedString920()] = stair.HasStringer;
            data[StringTable.CachedString935()] = stair.RiserHeight * scale;
            data[StringTable.CachedString936()] = stair.Width * scale;
            data[StringTable.CachedString937()] = stair.Length * scale;
            data[StringTable.CachedString938()] = stair.Landing;
            data[StringTable.CachedString939()] = stair.TreadDepth * scale;
            data[StringTable.CachedString940()] = stair.IsEnabled;
        }
        else if (kind == StringTable.GetString279())
        {
            // Width, spacing, height, tolerance, slopes, elevations and every sample are scaled to
            // document units. Steps, Offset, Divisions, Count, Margin and Scale are written as
            // stored.
            var path = rhinoObject.Geometry.UserData.Find(typeof(PathData)) as PathData ?? new PathData();
            double scale = PluginSettings.MetersToDocScale();
            WriteCurveData(data, StringTable.GetString279(), curve, path.Label, path.Tag);
            data[StringTable.CachedString915()] = path.ShowGrid;
            data[StringTable.CachedString920()] = path.ShowContour;
            data[StringTable.CachedString941()] = path.Width * scale;
            data[StringTable.CachedString937()] = path.Spacing * scale;
            data[StringTable.CachedString939()] = path.Height * scale;
            data[StringTable.CachedString942()] = path.Steps;
            data[StringTable.CachedString943()] = path.Offset;
            data[StringTable.CachedString944()] = path.Tolerance * scale;
            data[StringTable.CachedString945()] = path.UseSmoothing;
            data[StringTable.CachedString946()] = path.Divisions;
            data[StringTable.CachedString947()] = path.Count;
            data[StringTable.CachedString948()] = path.MinSlope * scale;
            data[StringTable.CachedString949()] = path.MaxSlope * scale;
            data[StringTable.CachedString950()] = path.BaseElevation * scale;
            data[StringTable.CachedString951()] = path.TopElevation * scale;
            data[StringTable.CachedString952()] = path.Visible;
            data[StringTable.CachedString953()] = path.Closed;
            data[StringTable.CachedString954()] = path.Margin;
            data[StringTable.CachedString955()] = path.Scale;
            data[StringTable.CachedString956()] = path.Filled;
            if (path.Indices != null && path.Indices.Length != 0)
            {
                data[StringTable.CachedString921()] = path.Indices;
            }
            if (path.Samples != null && path.Samples.Length != 0)
            {
                data[StringTable.CachedString957()] = Array.ConvertAll(path.Samples, value => value * scale);
            }
        }
        else if (kind == StringTable.GetString280())
        {
            // MaxGrade and LandingLength are written unscaled, and a null material becomes the
            // StringTable default. The remaining lengths are scaled.
            var ramp = rhinoObject.Geometry.UserData.Find(typeof(RampData)) as RampData ?? new RampData();
            double scale = PluginSettings.MetersToDocScale();
            WriteCurveData(data, StringTable.GetString280(), curve, ramp.ProfileName, ramp.Notes);
            data[StringTable.CachedString915()] = ramp.IncludeStart;
            data[StringTable.CachedString920()] = ramp.IncludeEnd;
            data[StringTable.CachedString958()] = ramp.Width * scale;
            data[StringTable.CachedString937()] = ramp.Rise * scale;
            data[StringTable.CachedString959()] = ramp.MaxGrade;
            data[StringTable.CachedString960()] = ramp.LandingLength;
            data[StringTable.CachedString945()] = ramp.Smooth;
            data[StringTable.CachedString961()] = ramp.Closed;
            data[StringTable.CachedString962()] = ramp.SlopeFactor * scale;
            data[StringTable.CachedString963()] = ramp.Reversed;
            data[StringTable.CachedString964()] = ramp.Tolerance * scale;
            data[StringTable.CachedString939()] = ramp.Offset * scale;
            data[StringTable.CachedString965()] = ramp.Layer;
            data[StringTable.CachedString966()] = ramp.Material ?? StringTable.GetString128();
            data[StringTable.CachedString967()] = ramp.Radius * scale;
            data[StringTable.CachedString968()] = ramp.Margin * scale;
            data[StringTable.CachedString969()] = ramp.Enabled;
        }
        else if (kind == StringTable.GetString16())
        {
            // The region fields set by PatchRegion are nested under one key, and ApplyObjectJson
            // reads that nested object back with the same five keys.
            var region = rhinoObject.Geometry.UserData.Find(typeof(RegionData)) as RegionData ?? new RegionData();
            WriteCurveData(data, StringTable.GetString16(), curve, region.Name, region.Group);
            data[StringTable.CachedString915()] = region.IsEnabled;
            data[StringTable.CachedString920()] = region.IsVisible;
            data[StringTable.CachedString895()] = region.RegionId.ToString();
            if (region.Indices != null && region.Indices.Length != 0)
            {
                data[StringTable.CachedString921()] = region.Indices;
            }
            data[StringTable.CachedString970()] = new Dictionary<string, object>
            {
                [StringTable.CachedString971()] = region.Category ?? string.Empty,
                [StringTable.CachedString972()] = region.Tolerance,
                [StringTable.CachedString973()] = region.Source ?? string.Empty,
                [StringTable.CachedString974()] = region.Label ?? string.Empty,
                [StringTable.CachedString975()] = region.Comment ?? string.Empty,
            };
        }
        else
        {
            // Any other kind returns null, as a non-feature does.
            return null;
        }

        return JsonSerializer.Serialize(data);
    }

    /// <summary>
    /// Writes the kind, name and group, with a null name or group replaced by a StringTable
    /// default, then the point count and the points. When TerrainMeshBuilder cannot turn the curve
    /// into a polyline, both point keys are left out, and ReadPoints then falls back to the
    /// geometry when it is a PolylineCurve.
    /// </summary>
    private static void WriteCurveData(Dictionary<string, object> data, string kind, Curve curve, string name, string group)
    {
        data[StringTable.CachedString881()] = kind;
        data[StringTable.CachedString896()] = name ?? StringTable.GetString128();
        data[StringTable.CachedString914()] = group ?? StringTable.GetString128();
        var polyline = TerrainMeshBuilder.ToPolylineCurve(curve);
        if (polyline != null)
        {
            int count = polyline.PointCount;
            data[StringTable.CachedString976()] = count;
            var points = new double[count][];
            for (int i = 0; i < count; i++)
            {
                var point = polyline.Point(i);
                // Each point becomes an [x, y, z] array rounded to six decimals, the layout
                // ReadPoints expects.
                points[i] = new[] { Math.Round(point.X, 6), Math.Round(point.Y, 6), Math.Round(point.Z, 6) };
            }
            data[StringTable.CachedString977()] = points;
        }
    }

    /// <summary>
    /// A null mesh, or a mesh with no faces, is reported and not added. When AddMesh still returns
    /// Guid.Empty, the mesh's validity log is printed to explain the refusal. The returned bool
    /// tells callers whether to redraw.
    /// </summary>
    private static bool AddMeshObject(RhinoDoc doc, Mesh mesh, string kind, string name)
    {
        if (mesh == null || mesh.Faces.Count == 0)
        {
            RhinoApp.WriteLine(StringTable.CachedString978() + kind + StringTable.CachedString634() + name + StringTable.CachedString979());
            return false;
        }

        if (doc.Objects.AddMesh(mesh) != Guid.Empty)
        {
            return true;
        }

        mesh.IsValidWithLog(out var log);
        RhinoApp.WriteLine(StringTable.CachedString636() + kind + StringTable.CachedString634() + name + StringTable.CachedString637() + log?.Trim());
        return false;
    }

    /// <summary>
    /// The id is validated now and the mesh is built on idle. The other three queue methods follow
    /// the same pattern for walls, paths and ramps.
    /// </summary>
    private static void QueueStairRefresh(string idText)
    {
        if (string.IsNullOrEmpty(idText))
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        RhinoApp.Idle += QueueOnIdle(() => RefreshStair(id), StringTable.GetString18());
    }

    private static void QueueWallRefresh(string idText)
    {
        if (string.IsNullOrEmpty(idText))
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        RhinoApp.Idle += QueueOnIdle(() => RefreshWall(id), StringTable.GetString18());
    }

    private static void QueuePathRefresh(string idText)
    {
        if (string.IsNullOrEmpty(idText))
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        RhinoApp.Idle += QueueOnIdle(() => RefreshPath(id), StringTable.GetString18());
    }

    private static void QueueRampRefresh(string idText)
    {
        if (string.IsNullOrEmpty(idText))
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        RhinoApp.Idle += QueueOnIdle(() => RefreshRamp(id), StringTable.GetString18());
    }

    /// <summary>
    /// The display name prefers the stair's own name, then the object's attribute name, then the
    /// id. Only a null attribute name falls through to the id; an empty one is used as is. The
    /// polyline check comes before the user-data check, so a curve that cannot be converted is
    /// reported first. Each run adds a new mesh object inside its own undo record.
    /// </summary>
    private static void RefreshStair(Guid id)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var rhinoObject = doc.Objects.FindId(id);
        if (rhinoObject == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1190() + id + StringTable.CachedString1191());
            return;
        }

        var stair = rhinoObject.Geometry.UserData.Find(typeof(StairData)) as StairData;
        string name = !string.IsNullOrEmpty(stair?.Name) ? stair.Name : rhinoObject.Attributes?.Name ?? id.ToString();
        var curve = TerrainMeshBuilder.ToPolylineCurve(rhinoObject.Geometry);
        if (curve == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1192() + name + StringTable.CachedString1193());
            return;
        }

        if (stair == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1192() + name + StringTable.CachedString1194());
            return;
        }

        var mesh = StairBuilder.BuildStairMesh(curve, stair);
        uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString1195());
        try
        {
            if (AddMeshObject(doc, mesh, StringTable.CachedString618(), name))
            {
                doc.Views.Redraw();
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
        }
    }

    /// <summary>
    /// Same steps as RefreshStair, with the wall's material name as the preferred display name and
    /// WallBuilder building the mesh.
    /// </summary>
    private static void RefreshWall(Guid id)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var rhinoObject = doc.Objects.FindId(id);
        if (rhinoObject == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1196() + id + StringTable.CachedString1191());
            return;
        }

        var wall = rhinoObject.Geometry.UserData.Find(typeof(WallData)) as WallData;
        string name = !string.IsNullOrEmpty(wall?.MaterialName) ? wall.MaterialName : rhinoObject.Attributes?.Name ?? id.ToString();
        var curve = TerrainMeshBuilder.ToPolylineCurve(rhinoObject.Geometry);
        if (curve == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1197() + name + StringTable.CachedString1193());
            return;
        }

        if (wall == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1197() + name + StringTable.CachedString1198());
            return;
        }

        var mesh = WallBuilder.CreateWallMesh(curve, wall);
        uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString1199());
        try
        {
            if (AddMeshObject(doc, mesh, StringTable.CachedString614(), name))
            {
                doc.Views.Redraw();
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
        }
    }

    /// <summary>
    /// A shaded feature whose parent has a fallback mesh reuses a copy of that mesh and reports it.
    /// Otherwise GradingGeometry2 builds the surface from the polyline, the path data and the
    /// feature's mode, which is null when the feature manager does not know the id.
    /// </summary>
    private static void RefreshPath(Guid id)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var rhinoObject = doc.Objects.FindId(id);
        if (rhinoObject == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1200() + id + StringTable.CachedString1191());
            return;
        }

        var path = rhinoObject.Geometry.UserData.Find(typeof(PathData)) as PathData;
        string name = !string.IsNullOrEmpty(path?.Label) ? path.Label : rhinoObject.Attributes?.Name ?? id.ToString();
        var curve = TerrainMeshBuilder.ToPolylineCurve(rhinoObject.Geometry);
        if (curve == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1201() + name + StringTable.CachedString1193());
            return;
        }

        if (path == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1201() + name + StringTable.CachedString1202());
            return;
        }

        Mesh mesh = null;
        var feature = TerrainFeatureManager.Instance.GetFeature(id);
        if (feature != null && feature.IsShaded)
        {
            var parent = TerrainFeatureManager.Instance.GetFeature(feature.ParentId);
            if (parent?.FallbackMesh != null)
            {
                mesh = parent.FallbackMesh.DuplicateMesh();
                RhinoApp.WriteLine(StringTable.CachedString1203() + name + StringTable.CachedString1204());
            }
        }

        if (mesh == null)
        {
            mesh = GradingGeometry2.BuildSurfaceMesh(curve, path, feature?.Mode);
        }

        uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString1205());
        try
        {
            if (AddMeshObject(doc, mesh, StringTable.CachedString621(), name))
            {
                doc.Views.Redraw();
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
        }
    }

    /// <summary>
    /// Adds up to three meshes in one undo record: the ramp body, plus the left and right sides
    /// when RampBuilder returns them. The |= operator evaluates every AddMeshObject call, so a
    /// failed body still lets the sides be added, and the views redraw when any one of them
    /// succeeded.
    /// </summary>
    private static void RefreshRamp(Guid id)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var rhinoObject = doc.Objects.FindId(id);
        if (rhinoObject == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1206() + id + StringTable.CachedString1191());
            return;
        }

        var ramp = rhinoObject.Geometry.UserData.Find(typeof(RampData)) as RampData;
        string name = !string.IsNullOrEmpty(ramp?.ProfileName) ? ramp.ProfileName : rhinoObject.Attributes?.Name ?? id.ToString();
        var curve = TerrainMeshBuilder.ToPolylineCurve(rhinoObject.Geometry);
        if (curve == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1207() + name + StringTable.CachedString1193());
            return;
        }

        if (ramp == null)
        {
            RhinoApp.WriteLine(StringTable.CachedString1207() + name + StringTable.CachedString1208());
            return;
        }

        var mesh = RampBuilder.BuildRampMesh(curve, ramp);
        uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString1209());
        try
        {
            bool added = AddMeshObject(doc, mesh, StringTable.CachedString624(), name);
            var (left, right) = RampBuilder.BuildRampSideMeshes(curve, ramp);
            if (left != null)
            {
                added |= AddMeshObject(doc, left, StringTable.CachedString626(), name + StringTable.CachedString627());
            }
            if (right != null)
            {
                added |= AddMeshObject(doc, right, StringTable.CachedString626(), name + StringTable.CachedString629());
            }
            if (added)
            {
                doc.Views.Redraw();
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
        }
    }

    /// <summary>
    /// If the object being deleted is the one whose grips are selected, the grip state is cleared
    /// immediately, before the deletion waits for idle.
    /// </summary>
    private static void DeleteObject(string idText)
    {
        if (string.IsNullOrEmpty(idText))
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        if (selectedObjectId == id)
        {
            ClearSelectedGrips();
        }

        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString1161());
            try
            {
                doc.Objects.Delete(id, true);
                doc.Views.Redraw();
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }

            LandArchGradePlugin.RefreshObjects(doc, new[] { id });
        }, StringTable.GetString18());
    }

    /// <summary>
    /// The selection is cleared even when the id is empty or invalid, so an empty id deselects
    /// everything.
    /// </summary>
    private static void SelectObject(string idText)
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            doc.Objects.UnselectAll();
            if (!string.IsNullOrEmpty(idText) && Guid.TryParse(idText, out var id))
            {
                doc.Objects.FindId(id)?.Select(true);
            }
            doc.Views.Redraw();
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Before zooming, the bounding box is grown by 20% of its diagonal on every side: a box with a
    /// diagonal of 10 grows by 2 in each direction. An invalid box, a missing object or the lack of
    /// an active view ends the action without a zoom.
    /// </summary>
    private static void ZoomToObject(string idText)
    {
        if (string.IsNullOrEmpty(idText))
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            var rhinoObject = doc.Objects.FindId(id);
            if (rhinoObject == null)
            {
                return;
            }

            var bounds = rhinoObject.Geometry.GetBoundingBox(true);
            if (!bounds.IsValid)
            {
                return;
            }

            bounds.Inflate(bounds.Diagonal.Length * 0.2);
            var view = doc.Views.ActiveView;
            if (view != null)
            {
                view.ActiveViewport.ZoomBoundingBox(bounds);
                doc.Views.Redraw();
            }
        }, StringTable.GetString18());
    }

    /// <summary>
    /// An empty or invalid id clears the highlight by passing null.
    /// </summary>
    private static void SetHighlightFromText(string idText)
    {
        if (string.IsNullOrEmpty(idText) || !Guid.TryParse(idText, out var id))
        {
            SetSelectionHighlight(null);
            return;
        }

        SetSelectionHighlight(id);
    }

    /// <summary>
    /// Without a valid id, the grip state is cleared. If an object had selected grips, its grips
    /// are turned off on idle; otherwise the views only redraw. With a valid id, the state is
    /// stored immediately, with -1 for an unparsable grip or segment index. Copies of it are
    /// captured for the idle action, so later changes to the static fields do not affect that
    /// action.
    /// </summary>
    private static void SelectGripsFromQuery(string idText, string gripText, string subText, string indicesText = null)
    {
        if (string.IsNullOrEmpty(idText) || !Guid.TryParse(idText, out var id))
        {
            var previous = selectedObjectId;
            ClearSelectedGrips();
            if (previous.HasValue)
            {
                var gripObjectId = previous.Value;
                RhinoApp.Idle += QueueOnIdle(() => ClearGrips(gripObjectId), StringTable.GetString18());
                return;
            }

            RhinoApp.Idle += QueueOnIdle(() => RhinoDoc.ActiveDoc?.Views.Redraw(), StringTable.GetString18());
            return;
        }

        SetSelectedGrips(
            id,
            int.TryParse(gripText, out var gripIndex) ? gripIndex : -1,
            int.TryParse(subText, out var subIndex) ? subIndex : -1,
            Sequences.ParseIntList(indicesText));
        var grip = selectedGripIndex;
        var sub = selectedSubIndex;
        var indices = selectedGripIndices;
        RhinoApp.Idle += QueueOnIdle(() => SelectGrips(id, grip, sub, indices), StringTable.GetString18());
    }

    /// <summary>
    /// Turns grips off only when they are on, and clears the plugin's grip object either way.
    /// </summary>
    private static void ClearGrips(Guid gripObjectId)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var rhinoObject = doc.Objects.FindId(gripObjectId);
        if (rhinoObject != null && rhinoObject.GripsOn)
        {
            rhinoObject.GripsOn = false;
        }

        LandArchGradePlugin.GripsObjectId = null;
        doc.Views.Redraw();
    }

    /// <summary>
    /// When any index is given, grips are turned on and all deselected, then the single grip and
    /// the segment ends are selected. A segment index i selects grips i and i+1 where they exist:
    /// with five grips, segment 2 selects grips 2 and 3, and segment 4 selects only grip 4. With no
    /// index, grips are turned on if needed and all deselected, leaving only the object selected.
    /// </summary>
    private static void SelectGrips(Guid objectId, int gripIndex, int subGripIndex, int[] gripIndices)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var rhinoObject = doc.Objects.FindId(objectId);
        if (rhinoObject == null)
        {
            return;
        }

        suppressObjectEvents = true;
        try
        {
            rhinoObject.Select(true);
            if (gripIndex >= 0 || subGripIndex >= 0 || gripIndices.Length != 0)
            {
                rhinoObject.GripsOn = true;
                LandArchGradePlugin.GripsObjectId = objectId;
                var grips = rhinoObject.GetGrips();
                if (grips != null)
                {
                    foreach (var grip in grips)
                    {
                        grip.Select(false);
                    }

                    if (gripIndex >= 0 && gripIndex < grips.Length)
                    {
                        grips[gripIndex].Select(true);
                    }

                    SelectSegment(subGripIndex);
                    foreach (var index in gripIndices)
                    {
                        SelectSegment(index);
                    }
                }

                // Negative indices are ignored and indices past the end are skipped, so an
                // out-of-range segment never throws.
                void SelectSegment(int index)
                {
                    if (index < 0)
                    {
                        return;
                    }
                    if (index < grips.Length)
                    {
                        grips[index].Select(true);
                    }
                    if (index + 1 < grips.Length)
                    {
                        grips[index + 1].Select(true);
                    }
                }
            }
            else
            {
                if (!rhinoObject.GripsOn)
                {
                    rhinoObject.GripsOn = true;
                    LandArchGradePlugin.GripsObjectId = objectId;
                }

                var grips = rhinoObject.GetGrips();
                if (grips != null)
                {
                    foreach (var grip in grips)
                    {
                        grip.Select(false);
                    }
                }
            }

            LandArchGradePlugin.NotifyGripSelection(rhinoObject);
            doc.Views.Redraw();
        }
        finally
        {
            suppressObjectEvents = false;
        }
    }

    /// <summary>
    /// Values are keyed by object id, so rapid edits to one feature collapse into the last one, and
    /// a single idle flush serves all pending features.
    /// </summary>
    private static void QueueMaterialValue(string idText, string json)
    {
        if (string.IsNullOrEmpty(idText) || string.IsNullOrEmpty(json))
        {
            return;
        }

        if (!Guid.TryParse(idText, out var id))
        {
            return;
        }

        s_pendingMaterialValues[id] = json;
        if (s_materialFlushHandler != null)
        {
            return;
        }

        s_materialFlushHandler = QueueOnIdle(FlushMaterialValues, StringTable.CachedString980());
        RhinoApp.Idle += s_materialFlushHandler;
    }

    /// <summary>
    /// The handler field is cleared and the map copied and emptied before applying, so values
    /// queued while the flush runs start a new flush instead of being lost. RefreshObjects receives
    /// each original id followed by the id ApplyObjectJson returned.
    /// </summary>
    private static void FlushMaterialValues()
    {
        s_materialFlushHandler = null;
        var pending = new List<KeyValuePair<Guid, string>>(s_pendingMaterialValues);
        s_pendingMaterialValues.Clear();
        var changed = new List<Guid>();
        foreach (var entry in pending)
        {
            changed.Add(entry.Key);
            changed.Add(ApplyObjectJson(entry.Key, entry.Value));
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            LandArchGradePlugin.RefreshObjects(doc, changed);
            LandArchGradePlugin.RefreshPanelState(doc);
        }
    }

    /// <summary>
    /// Rebuilds a terrain feature from the panel's JSON; returns the (possibly new) object id,
    /// or Guid.Empty when the feature could not be rebuilt.
    /// </summary>
    private static Guid ApplyObjectJson(Guid id, string json)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return Guid.Empty;
        }

        var rhinoObject = doc.Objects.FindId(id);
        if (rhinoObject == null)
        {
            return Guid.Empty;
        }

        string kind = TerrainFeatureManager.ClassifyObject(rhinoObject);
        if (kind == null)
        {
            return Guid.Empty;
        }

        // The flag is raised before the undo record begins. The finally ends the record and lowers
        // the flag even when parsing or a rebuild throws.
        suppressObjectEvents = true;
        uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString981());
        try
        {
            using (var document = JsonDocument.Parse(json))
            {
                var root = document.RootElement;
                // A locked object is unlocked first, with TerrainFeatureManager.Instance.Suspended
                // raised only during the unlock.
                if (rhinoObject.Attributes.Mode == ObjectMode.Locked)
                {
                    TerrainFeatureManager.Instance.Suspended = true;
                    try
                    {
                        doc.Objects.Unlock(id, true);
                    }
                    finally
                    {
                        TerrainFeatureManager.Instance.Suspended = false;
                    }
                }

                bool locked = false;
                // The panel's grip selection is captured here and restored below if this object
                // was the selected one, because a spot height's rebuild gives it a new id.
                bool wasSelected = selectedObjectId == id;
                int gripIndex = selectedGripIndex;
                int subIndex = selectedSubIndex;
                int[] gripIndices = selectedGripIndices;

                // Spot heights are rebuilt as a new point object: the old one is deleted and a new
                // one is added with duplicated attributes, so the returned id differs from the
                // input. Each coordinate, the label and the note fall back to their current values
                // when the JSON lacks them. The object name is a StringTable prefix plus the
                // label, or a StringTable default for an empty label.
                if (kind == StringTable.GetString14())
                {
                    var spot = rhinoObject.Geometry.UserData.Find(typeof(SpotHeightData)) as SpotHeightData;
                    var location = ((Point)rhinoObject.Geometry).Location;
                    string label = ReadString(root, StringTable.CachedString896(), spot?.Label ?? StringTable.GetString128());
                    string note = ReadString(root, StringTable.CachedString914(), spot?.Note ?? StringTable.GetString128());
                    locked = ReadBool(root, StringTable.CachedString915(), spot?.IsHidden ?? false);
                    double x = ReadDouble(root, StringTable.CachedString918(), location.X);
                    double y = ReadDouble(root, StringTable.CachedString919(), location.Y);
                    double z = ReadDouble(root, StringTable.CachedString917(), location.Z);
                    var point = new Point(new Point3d(x, y, z));
                    point.UserData.Add(new SpotHeightData(label, note) { IsHidden = locked });
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(label) ? StringTable.CachedString400() : StringTable.CachedString399() + label;
                    doc.Objects.Delete(new ObjRef(doc, id), true);
                    id = doc.Objects.Add(point, attributes);
                }
                else if (kind == StringTable.GetString277())
                {
                    var breakLine = rhinoObject.Geometry.UserData.Find(typeof(BreakLineData)) as BreakLineData;
                    // Points come from the JSON when it has at least two valid ones, and from the
                    // current polyline otherwise. With fewer than two, the method returns
                    // Guid.Empty after the finally has closed the undo record.
                    var points = ReadPoints(root, rhinoObject.Geometry as PolylineCurve);
                    if (points.Count < 2)
                    {
                        return Guid.Empty;
                    }

                    string name = ReadString(root, StringTable.CachedString896(), breakLine?.Name ?? StringTable.GetString128());
                    string group = ReadString(root, StringTable.CachedString914(), breakLine?.Group ?? StringTable.GetString128());
                    locked = ReadBool(root, StringTable.CachedString915(), breakLine?.IsEnabled ?? false);
                    // Height indices are filtered by Sequences.ValidInteriorIndices against the
                    // point count. The listed vertices then get their Z values recomputed through
                    // Sequences.InterpolateAlongPolyline, and the filtered array is also what gets
                    // stored.
                    int[] heightIndices = Sequences.ValidInteriorIndices(ReadIntArray(root, StringTable.CachedString921(), breakLine?.Indices), points.Count);
                    if (heightIndices.Length != 0)
                    {
                        Sequences.InterpolateAlongPolyline(points, heightIndices, i => points[i].Z, (i, value) => points[i] = new Point3d(points[i].X, points[i].Y, value));
                    }

                    var curve = new PolylineCurve(points);
                    curve.UserData.Add(new BreakLineData(name, group) { IsEnabled = locked, IsVisible = ReadBool(root, StringTable.CachedString920(), breakLine?.IsVisible ?? false), Indices = heightIndices });
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(name) ? StringTable.GetString328() : StringTable.GetString327() + name;
                    // Attributes are updated first and the geometry is then replaced in place, so
                    // break lines, boundaries, holes and pads keep their id.
                    doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
                    doc.Objects.Replace(new ObjRef(doc, id), curve);
                }
                else if (kind == StringTable.GetString275())
                {
                    // Same steps as the break line branch, plus the legacy flag that only
                    // boundaries carry.
                    var boundary = rhinoObject.Geometry.UserData.Find(typeof(BoundaryData)) as BoundaryData;
                    var points = ReadPoints(root, rhinoObject.Geometry as PolylineCurve);
                    if (points.Count < 2)
                    {
                        return Guid.Empty;
                    }

                    string name = ReadString(root, StringTable.CachedString896(), boundary?.Name ?? StringTable.GetString128());
                    string group = ReadString(root, StringTable.CachedString914(), boundary?.Group ?? StringTable.GetString128());
                    locked = ReadBool(root, StringTable.CachedString915(), boundary?.IsEnabled ?? false);
                    bool legacy = ReadBool(root, StringTable.CachedString922(), boundary?.IsLegacy ?? false);
                    int[] heightIndices = Sequences.ValidInteriorIndices(ReadIntArray(root, StringTable.CachedString921(), boundary?.Indices), points.Count);
                    if (heightIndices.Length != 0)
                    {
                        Sequences.InterpolateAlongPolyline(points, heightIndices, i => points[i].Z, (i, value) => points[i] = new Point3d(points[i].X, points[i].Y, value));
                    }

                    var curve = new PolylineCurve(points);
                    curve.UserData.Add(new BoundaryData(name, group) { IsEnabled = locked, IsVisible = ReadBool(root, StringTable.CachedString920(), boundary?.IsVisible ?? false), IsLegacy = legacy, Indices = heightIndices });
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(name) ? StringTable.GetString275() : StringTable.GetString324() + name;
                    doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
                    doc.Objects.Replace(new ObjRef(doc, id), curve);
                }
                else if (kind == StringTable.GetString276())
                {
                    // Same steps as the break line branch, for holes; the pad branch below repeats
                    // them once more.
                    var hole = rhinoObject.Geometry.UserData.Find(typeof(HoleData)) as HoleData;
                    var points = ReadPoints(root, rhinoObject.Geometry as PolylineCurve);
                    if (points.Count < 2)
                    {
                        return Guid.Empty;
                    }

                    string name = ReadString(root, StringTable.CachedString896(), hole?.Name ?? StringTable.GetString128());
                    string group = ReadString(root, StringTable.CachedString914(), hole?.Group ?? StringTable.GetString128());
                    locked = ReadBool(root, StringTable.CachedString915(), hole?.IsEnabled ?? false);
                    int[] heightIndices = Sequences.ValidInteriorIndices(ReadIntArray(root, StringTable.CachedString921(), hole?.Indices), points.Count);
                    if (heightIndices.Length != 0)
                    {
                        Sequences.InterpolateAlongPolyline(points, heightIndices, i => points[i].Z, (i, value) => points[i] = new Point3d(points[i].X, points[i].Y, value));
                    }

                    var curve = new PolylineCurve(points);
                    curve.UserData.Add(new HoleData(name, group) { IsEnabled = locked, IsVisible = ReadBool(root, StringTable.CachedString920(), hole?.IsVisible ?? false), Indices = heightIndices });
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(name) ? StringTable.GetString276() : StringTable.GetString331() + name;
                    doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
                    doc.Objects.Replace(new ObjRef(doc, id), curve);
                }
                else if (kind == StringTable.GetString281())
                {
                    var pad = rhinoObject.Geometry.UserData.Find(typeof(PadData)) as PadData;
                    var points = ReadPoints(root, rhinoObject.Geometry as PolylineCurve);
                    if (points.Count < 2)
                    {
                        return Guid.Empty;
                    }

                    string name = ReadString(root, StringTable.CachedString896(), pad?.Name ?? StringTable.GetString128());
                    string group = ReadString(root, StringTable.CachedString914(), pad?.Group ?? StringTable.GetString128());
                    locked = ReadBool(root, StringTable.CachedString915(), pad?.IsEnabled ?? false);
                    int[] heightIndices = Sequences.ValidInteriorIndices(ReadIntArray(root, StringTable.CachedString921(), pad?.Indices), points.Count);
                    if (heightIndices.Length != 0)
                    {
                        Sequences.InterpolateAlongPolyline(points, heightIndices, i => points[i].Z, (i, value) => points[i] = new Point3d(points[i].X, points[i].Y, value));
                    }

                    var curve = new PolylineCurve(points);
                    curve.UserData.Add(new PadData(name, group) { IsEnabled = locked, IsVisible = ReadBool(root, StringTable.CachedString920(), pad?.IsVisible ?? false), Indices = heightIndices });
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(name) ? StringTable.GetString281() : StringTable.GetString343() + name;
                    doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
                    doc.Objects.Replace(new ObjRef(doc, id), curve);
                }
                else if (kind == StringTable.GetString278())
                {
                    // Missing WallData is replaced by defaults. The page sends lengths in document
                    // units: each default is the stored meter value times MetersToDocScale, and
                    // each result is multiplied by DocToMetersScale, so an absent key round-trips.
                    // With factors 1000 and 0.001, a stored 0.2 defaults to 200 and returns to
                    // 0.2.
                    var wall = rhinoObject.Geometry.UserData.Find(typeof(WallData)) as WallData ?? new WallData();
                    var points = ReadPoints(root, rhinoObject.Geometry as PolylineCurve);
                    if (points.Count < 2)
                    {
                        return Guid.Empty;
                    }

                    double toMeters = PluginSettings.DocToMetersScale();
                    double scale = PluginSettings.MetersToDocScale();
                    double thickness = ReadDouble(root, StringTable.CachedString923(), wall.WallThickness * scale) * toMeters;
                    double height = ReadDouble(root, StringTable.CachedString924(), wall.WallHeight * scale) * toMeters;
                    // Height is never stored below thickness: thickness 0.3 with height 0.2 stores
                    // a height of 0.3.
                    if (height < thickness)
                    {
                        height = thickness;
                    }

                    var updated = new WallData
                    {
                        MaterialName = ReadString(root, StringTable.CachedString896(), wall.MaterialName),
                        TextureName = ReadString(root, StringTable.CachedString914(), wall.TextureName),
                        HasStartCap = ReadBool(root, StringTable.CachedString915(), wall.HasStartCap),
                        HasEndCap = ReadBool(root, StringTable.CachedString920(), wall.HasEndCap),
                        WallThickness = thickness,
                        WallHeight = height,
                        Offset = ReadDouble(root, StringTable.CachedString925(), wall.Offset * scale) * toMeters,
                        IsVisible = ReadBool(root, StringTable.CachedString926(), wall.IsVisible),
                        IsInterior = ReadBool(root, StringTable.CachedString927(), wall.IsInterior),
                        IsCurved = ReadBool(root, StringTable.CachedString928(), wall.IsCurved),
                        IsClosed = ReadBool(root, StringTable.CachedString929(), wall.IsClosed),
                    };

                    // Profile and Path arrays from the JSON are taken only when their length
                    // equals the point count. A missing key keeps a copy of the stored array,
                    // while a present array of any other length leaves the field null.
                    double[] profile = ReadDoubleArray(root, StringTable.CachedString930());
                    if (profile != null && profile.Length == points.Count)
                    {
                        updated.Profile = profile;
                    }
                    else if (profile == null && wall.Profile != null)
                    {
                        updated.Profile = (double[])wall.Profile.Clone();
                    }

                    double[] pathValues = ReadDoubleArray(root, StringTable.CachedString931());
                    if (pathValues != null && pathValues.Length == points.Count)
                    {
                        updated.Path = pathValues;
                    }
                    else if (pathValues == null && wall.Path != null)
                    {
                        updated.Path = (double[])wall.Path.Clone();
                    }

                    // Index lists are filtered by ValidInteriorIndices against the new point
                    // count; when the key is missing, the stored list is filtered instead.
                    updated.PointIndices = Sequences.ValidInteriorIndices(ReadIntArray(root, StringTable.CachedString932(), wall.PointIndices), points.Count);
                    updated.SegmentIndices = Sequences.ValidInteriorIndices(ReadIntArray(root, StringTable.CachedString933(), wall.SegmentIndices), points.Count);
                    updated.FaceIndices = Sequences.ValidInteriorIndices(ReadIntArray(root, StringTable.CachedString934(), wall.FaceIndices), points.Count);

                    // For an open wall, the interpolated height is the vertex Z. For a closed
                    // wall, it is the vertex Z minus a depth taken from Path, or WallHeight times
                    // MetersToDocScale when Path does not match the point count. For example, Z 10
                    // with Path[i] 2 gives 8.
                    double WallZ(int i)
                    {
                        if (!updated.IsClosed)
                        {
                            return points[i].Z;
                        }
                        double depth = updated.Path != null && updated.Path.Length == points.Count ? updated.Path[i] : updated.WallHeight * scale;
                        return points[i].Z - depth;
                    }

                    // Inverse of WallZ. An open wall moves the vertex. A closed wall keeps the
                    // vertex and stores Z minus the value in Path, first filling a missing or
                    // mismatched Path with WallHeight times MetersToDocScale for every vertex.
                    void SetWallZ(int i, double value)
                    {
                        if (!updated.IsClosed)
                        {
                            points[i] = new Point3d(points[i].X, points[i].Y, value);
                            return;
                        }
                        if (updated.Path == null || updated.Path.Length != points.Count)
                        {
                            updated.Path = new double[points.Count];
                            for (int k = 0; k < points.Count; k++)
                            {
                                updated.Path[k] = updated.WallHeight * scale;
                            }
                        }
                        updated.Path[i] = points[i].Z - value;
                    }

                    // The three interpolations run in order: point heights through WallZ, then
                    // Profile values as offsets above WallZ, then Path values as offsets above
                    // WallZ. The last two run only when their arrays match the point count.
                    if (updated.PointIndices.Length != 0)
                    {
                        Sequences.InterpolateAlongPolyline(points, updated.PointIndices, WallZ, SetWallZ);
                    }

                    if (updated.SegmentIndices.Length != 0 && updated.Profile != null && updated.Profile.Length == points.Count)
                    {
                        Sequences.InterpolateAlongPolyline(points, updated.SegmentIndices, i => WallZ(i) + updated.Profile[i], (i, value) => updated.Profile[i] = value - WallZ(i));
                    }

                    if (updated.FaceIndices.Length != 0 && updated.Path != null && updated.Path.Length == points.Count)
                    {
                        Sequences.InterpolateAlongPolyline(points, updated.FaceIndices, i => WallZ(i) + updated.Path[i], (i, value) => updated.Path[i] = value - WallZ(i));
                    }

                    // For walls the lock flag is HasStartCap, matching IsLocked and
                    // SerializeObjectData.
                    locked = updated.HasStartCap;
                    var curve = new PolylineCurve(points);
                    curve.UserData.Add(updated);
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(updated.MaterialName) ? StringTable.GetString278() : StringTable.CachedString427() + updated.MaterialName;
                    doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
                    doc.Objects.Replace(new ObjRef(doc, id), curve);
                }
                else if (kind == StringTable.GetString282())
                {
                    // Stairs keep the polyline as given. Every length except Landing is converted
                    // between document units and meters, matching how SerializeObjectData scales
                    // them.
                    var stair = rhinoObject.Geometry.UserData.Find(typeof(StairData)) as StairData ?? new StairData();
                    var points = ReadPoints(root, rhinoObject.Geometry as PolylineCurve);
                    if (points.Count < 2)
                    {
                        return Guid.Empty;
                    }

                    double toMeters = PluginSettings.DocToMetersScale();
                    double scale = PluginSettings.MetersToDocScale();
                    var updated = new StairData
                    {
                        Name = ReadString(root, StringTable.CachedString896(), stair.Name),
                        Material = ReadString(root, StringTable.CachedString914(), stair.Material),
                        HasHandrail = ReadBool(root, StringTable.CachedString915(), stair.HasHandrail),
                        HasStringer = ReadBool(root, StringTable.CachedString920(), stair.HasStringer),
                        RiserHeight = ReadDouble(root, StringTable.CachedString935(), stair.RiserHeight * scale) * toMeters,
                        Width = ReadDouble(root, StringTable.CachedString936(), stair.Width * scale) * toMeters,
                        Length = ReadDouble(root, StringTable.CachedString937(), stair.Length * scale) * toMeters,
                        Landing = ReadDouble(root, StringTable.CachedString938(), stair.Landing),
                        TreadDepth = ReadDouble(root, StringTable.CachedString939(), stair.TreadDepth * scale) * toMeters,
                        IsEnabled = ReadBool(root, StringTable.CachedString940(), stair.IsEnabled),
                    };

                    locked = updated.HasHandrail;
                    var curve = new PolylineCurve(points);
                    curve.UserData.Add(updated);
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(updated.Name) ? StringTable.GetString282() : StringTable.CachedString407() + updated.Name;
                    doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
                    doc.Objects.Replace(new ObjRef(doc, id), curve);
                }
                else if (kind == StringTable.GetString279())
                {
                    var path = rhinoObject.Geometry.UserData.Find(typeof(PathData)) as PathData ?? new PathData();
                    var points = ReadPoints(root, rhinoObject.Geometry as PolylineCurve);
                    if (points.Count < 2)
                    {
                        return Guid.Empty;
                    }

                    double toMeters = PluginSettings.DocToMetersScale();
                    double scale = PluginSettings.MetersToDocScale();
                    // Integer fields are read as doubles and truncated, so 3.7 becomes 3. Slopes
                    // and elevations pass through GradingGeometry2.ClampToNonNegative after
                    // conversion to meters.
                    var updated = new PathData
                    {
                        Label = ReadString(root, StringTable.CachedString896(), path.Label),
                        Tag = ReadString(root, StringTable.CachedString914(), path.Tag),
                        ShowGrid = ReadBool(root, StringTable.CachedString915(), path.ShowGrid),
                        ShowContour = ReadBool(root, StringTable.CachedString920(), path.ShowContour),
                        Width = ReadDouble(root, StringTable.CachedString941(), path.Width * scale) * toMeters,
                        Spacing = ReadDouble(root, StringTable.CachedString937(), path.Spacing * scale) * toMeters,
                        Height = ReadDouble(root, StringTable.CachedString939(), path.Height * scale) * toMeters,
                        Steps = (int)ReadDouble(root, StringTable.CachedString942(), path.Steps),
                        Offset = ReadDouble(root, StringTable.CachedString943(), path.Offset),
                        Tolerance = ReadDouble(root, StringTable.CachedString944(), path.Tolerance * scale) * toMeters,
                        UseSmoothing = ReadBool(root, StringTable.CachedString945(), path.UseSmoothing),
                        Divisions = (int)ReadDouble(root, StringTable.CachedString946(), path.Divisions),
                        Count = (int)ReadDouble(root, StringTable.CachedString947(), path.Count),
                        MinSlope = GradingGeometry2.ClampToNonNegative(ReadDouble(root, StringTable.CachedString948(), path.MinSlope * scale) * toMeters),
                        MaxSlope = GradingGeometry2.ClampToNonNegative(ReadDouble(root, StringTable.CachedString949(), path.MaxSlope * scale) * toMeters),
                        BaseElevation = GradingGeometry2.ClampToNonNegative(ReadDouble(root, StringTable.CachedString950(), path.BaseElevation * scale) * toMeters),
                        TopElevation = GradingGeometry2.ClampToNonNegative(ReadDouble(root, StringTable.CachedString951(), path.TopElevation * scale) * toMeters),
                        Visible = ReadBool(root, StringTable.CachedString952(), path.Visible),
                        Closed = ReadBool(root, StringTable.CachedString953(), path.Closed),
                        Margin = ReadDouble(root, StringTable.CachedString954(), path.Margin),
                        Scale = ReadDouble(root, StringTable.CachedString955(), path.Scale),
                        Filled = ReadBool(root, StringTable.CachedString956(), path.Filled),
                        Indices = Sequences.ValidInteriorIndices(ReadIntArray(root, StringTable.CachedString921(), path.Indices), points.Count),
                    };

                    // Samples from the JSON are used only when they match the point count, and are
                    // then converted to meters; otherwise the stored samples are kept. Either way,
                    // GradingGeometry2.FilterPositiveSamples decides what is stored.
                    double[] samples = ReadDoubleArray(root, StringTable.CachedString957());
                    double[] meterSamples = samples != null && samples.Length == points.Count
                        ? Array.ConvertAll(samples, value => value * toMeters)
                        : path.Samples;
                    updated.Samples = GradingGeometry2.FilterPositiveSamples(meterSamples, points.Count);
                    if (updated.Indices.Length != 0)
                    {
                        Sequences.InterpolateAlongPolyline(points, updated.Indices, i => points[i].Z, (i, value) => points[i] = new Point3d(points[i].X, points[i].Y, value));
                    }

                    locked = updated.ShowGrid;
                    var curve = new PolylineCurve(points);
                    curve.UserData.Add(updated);
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(updated.Label) ? StringTable.GetString279() : StringTable.GetString369() + updated.Label;
                    doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
                    doc.Objects.Replace(new ObjRef(doc, id), curve);
                }
                else if (kind == StringTable.GetString280())
                {
                    var ramp = rhinoObject.Geometry.UserData.Find(typeof(RampData)) as RampData ?? new RampData();
                    var points = ReadPoints(root, rhinoObject.Geometry as PolylineCurve);
                    if (points.Count < 2)
                    {
                        return Guid.Empty;
                    }

                    double toMeters = PluginSettings.DocToMetersScale();
                    double scale = PluginSettings.MetersToDocScale();
                    var updated = new RampData
                    {
                        ProfileName = ReadString(root, StringTable.CachedString896(), ramp.ProfileName),
                        Notes = ReadString(root, StringTable.CachedString914(), ramp.Notes),
                        IncludeStart = ReadBool(root, StringTable.CachedString915(), ramp.IncludeStart),
                        IncludeEnd = ReadBool(root, StringTable.CachedString920(), ramp.IncludeEnd),
                        Width = ReadDouble(root, StringTable.CachedString958(), ramp.Width * scale) * toMeters,
                        Rise = ReadDouble(root, StringTable.CachedString937(), ramp.Rise * scale) * toMeters,
                        MaxGrade = ReadDouble(root, StringTable.CachedString959(), ramp.MaxGrade),
                        LandingLength = ReadDouble(root, StringTable.CachedString960(), ramp.LandingLength),
                        Smooth = ReadBool(root, StringTable.CachedString945(), ramp.Smooth),
                        Closed = ReadBool(root, StringTable.CachedString961(), ramp.Closed),
                        SlopeFactor = ReadDouble(root, StringTable.CachedString962(), ramp.SlopeFactor * scale) * toMeters,
                        Reversed = ReadBool(root, StringTable.CachedString963(), ramp.Reversed),
                        Tolerance = ReadDouble(root, StringTable.CachedString964(), ramp.Tolerance * scale) * toMeters,
                        Offset = ReadDouble(root, StringTable.CachedString939(), ramp.Offset * scale) * toMeters,
                        Layer = ReadString(root, StringTable.CachedString965(), ramp.Layer),
                    };

                    // An empty material string is stored as null rather than as an empty string.
                    string material = ReadString(root, StringTable.CachedString966(), ramp.Material ?? StringTable.GetString128());
                    updated.Material = !string.IsNullOrEmpty(material) ? material : null;
                    updated.Radius = ReadDouble(root, StringTable.CachedString967(), ramp.Radius * scale) * toMeters;
                    updated.Margin = ReadDouble(root, StringTable.CachedString968(), ramp.Margin * scale) * toMeters;
                    updated.Enabled = ReadBool(root, StringTable.CachedString969(), ramp.Enabled);

                    locked = updated.IncludeStart;
                    var curve = new PolylineCurve(points);
                    curve.UserData.Add(updated);
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(updated.ProfileName) ? StringTable.GetString280() : StringTable.CachedString385() + updated.ProfileName;
                    doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
                    doc.Objects.Replace(new ObjRef(doc, id), curve);
                }
                else if (kind == StringTable.GetString16())
                {
                    // Regions keep their geometry: the points in the JSON are ignored and only the
                    // user data changes. A field changes only when its key is present with the
                    // right JSON type. The material must also parse as a GUID, and the indices
                    // array is stored without the interior filtering that other kinds get.
                    var geometry = rhinoObject.Geometry.Duplicate();
                    if (!(geometry.UserData.Find(typeof(RegionData)) is RegionData region))
                    {
                        return Guid.Empty;
                    }

                    region.Name = ReadString(root, StringTable.CachedString896(), region.Name);
                    region.Group = ReadString(root, StringTable.CachedString914(), region.Group);
                    region.IsEnabled = ReadBool(root, StringTable.CachedString915(), region.IsEnabled);
                    if (root.TryGetProperty(StringTable.CachedString895(), out var materialElement) &&
                        materialElement.ValueKind == JsonValueKind.String &&
                        Guid.TryParse(materialElement.GetString(), out var materialId))
                    {
                        region.RegionId = materialId;
                    }

                    if (root.TryGetProperty(StringTable.CachedString921(), out var indicesElement) && indicesElement.ValueKind == JsonValueKind.Array)
                    {
                        region.Indices = ReadIntArray(root, StringTable.CachedString921(), region.Indices);
                    }

                    if (root.TryGetProperty(StringTable.CachedString970(), out var properties) && properties.ValueKind == JsonValueKind.Object)
                    {
                        region.Category = ReadString(properties, StringTable.CachedString971(), region.Category);
                        region.Tolerance = ReadDouble(properties, StringTable.CachedString972(), region.Tolerance);
                        region.Source = ReadString(properties, StringTable.CachedString973(), region.Source);
                        region.Label = ReadString(properties, StringTable.CachedString974(), region.Label);
                        region.Comment = ReadString(properties, StringTable.CachedString975(), region.Comment);
                    }

                    locked = region.IsEnabled;
                    var attributes = rhinoObject.Attributes.Duplicate();
                    attributes.Name = string.IsNullOrEmpty(region.Name) ? StringTable.GetString16() : StringTable.GetString340() + region.Name;
                    doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
                    doc.Objects.Replace(new ObjRef(doc, id), (Curve)geometry);
                }

                // The grip state follows the object to its new id. A rebuild that returned
                // Guid.Empty earlier never reaches this point.
                if (wasSelected && id != Guid.Empty)
                {
                    selectedObjectId = id;
                    selectedGripIndex = gripIndex;
                    selectedSubIndex = subIndex;
                    selectedGripIndices = gripIndices;
                }

                // The refresh receives the lock flag computed by the branch, or false for a kind
                // that no branch handled.
                LandArchGradePlugin.RefreshObject(doc, id, locked);
                doc.Objects.FindId(id)?.Select(true);
                doc.Views.Redraw();
            }
        }
        catch (Exception exception)
        {
            // Any exception is logged, and the method still returns id as it stood at that moment,
            // not Guid.Empty.
            RhinoApp.WriteLine(StringTable.CachedString982() + exception.Message);
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
            suppressObjectEvents = false;
        }

        return id;
    }

    /// <summary>
    /// A missing key, or a value of any other JSON type, returns the fallback; a JSON number 5
    /// under a string key is ignored.
    /// </summary>
    private static string ReadString(JsonElement element, string key, string fallback)
    {
        if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return fallback;
        }
        return value.GetString();
    }

    /// <summary>
    /// Only JSON numbers count: the string "5" returns the fallback, not 5.
    /// </summary>
    private static double ReadDouble(JsonElement element, string key, double fallback)
    {
        if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return fallback;
        }
        return value.GetDouble();
    }

    /// <summary>
    /// Only the literals true and false count; 1, "true" and null all return the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement element, string key, bool fallback)
    {
        if (element.TryGetProperty(key, out var value))
        {
            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }
            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }
        return fallback;
    }

    /// <summary>
    /// A present array always replaces the fallback, even when empty, so [] clears the stored
    /// indices. Non-number items are skipped, but a number with a fraction such as 1.5 makes
    /// GetInt32 throw FormatException.
    /// </summary>
    private static int[] ReadIntArray(JsonElement element, string key, int[] fallback)
    {
        if (element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array)
        {
            var list = new List<int>();
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Number)
                {
                    list.Add(item.GetInt32());
                }
            }
            return list.ToArray();
        }
        return fallback;
    }

    /// <summary>
    /// Returns null for a missing key, which callers treat as "keep the stored array". Non-number
    /// items are skipped, so the result can be shorter than the JSON array.
    /// </summary>
    private static double[] ReadDoubleArray(JsonElement element, string key)
    {
        if (element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array)
        {
            var list = new List<double>();
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Number)
                {
                    list.Add(item.GetDouble());
                }
            }
            return list.ToArray();
        }
        return null;
    }

    /// <summary>
    /// Each item must be an array of at least three entries; extra entries are ignored, and a
    /// non-number entry makes GetDouble throw. With fewer than two valid points, the current
    /// polyline's points are used instead, and with no polyline the list is empty.
    /// </summary>
    private static List<Point3d> ReadPoints(JsonElement element, PolylineCurve fallback)
    {
        if (element.TryGetProperty(StringTable.CachedString977(), out var pointsElement) && pointsElement.ValueKind == JsonValueKind.Array)
        {
            var parsed = new List<Point3d>();
            foreach (var item in pointsElement.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Array && item.GetArrayLength() >= 3)
                {
                    parsed.Add(new Point3d(item[0].GetDouble(), item[1].GetDouble(), item[2].GetDouble()));
                }
            }
            if (parsed.Count >= 2)
            {
                return parsed;
            }
        }

        if (fallback != null)
        {
            var result = new List<Point3d>(fallback.PointCount);
            for (int i = 0; i < fallback.PointCount; i++)
            {
                result.Add(fallback.Point(i));
            }
            return result;
        }

        return new List<Point3d>();
    }

    /// <summary>
    /// Only an exact, case-sensitive match with the StringTable value sets the flag; anything else,
    /// including null, clears it.
    /// </summary>
    private static void SetTerrainFlag(string value)
    {
        bool flag = value == StringTable.CachedString983();
        RhinoApp.Idle += QueueOnIdle(() => LandArchGradePlugin.SetTerrainFlag(flag), StringTable.GetString18());
    }

    private static void SelectMeshTerrainOnIdle()
    {
        RhinoApp.Idle += QueueOnIdle(SelectMeshTerrain, StringTable.GetString18());
    }

    /// <summary>
    /// Runs immediately rather than on idle, unlike most handlers here.
    /// </summary>
    private static void BuildTerrain()
    {
        LandArchGradePlugin.BuildTerrain(RhinoDoc.ActiveDoc);
    }

    /// <summary>
    /// Nothing happens without an active document or a stored existing terrain. Otherwise the
    /// stored terrain and the preview mesh are cleared, and the page receives the display name.
    /// </summary>
    private static void RemoveExistingTerrain()
    {
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            if (!ExistingTerrainReference.HasStoredTerrain(doc))
            {
                return;
            }

            ExistingTerrainReference.ClearFromDocument(doc);
            MeshPreviewConduit.Instance.ClearMesh();
            RhinoApp.WriteLine(StringTable.CachedString1160());
            SendToPanel(ExistingTerrainReference.GetDisplayName());
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Asks for at least one point, curve or mesh, with no upper limit. A single mesh wins over
    /// everything else selected: it becomes the existing terrain directly and each vertex is
    /// promoted to a spot height. Two or more meshes are refused. Without a mesh, loose points and
    /// curves are triangulated through TerrainMeshBuilder and promoted to spot heights and break
    /// lines. In both cases the reference is saved, the preview shows a copy of its mesh, and the
    /// document is synced and recalculated.
    /// </summary>
    private static void SelectMeshTerrain()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        var getObject = new GetObject();
        getObject.SetCommandPrompt(StringTable.CachedString1141());
        getObject.GeometryFilter = ObjectType.Point | ObjectType.Curve | ObjectType.Mesh;
        getObject.SubObjectSelect = false;
        getObject.GroupSelect = true;
        getObject.GetMultiple(1, 0);
        if (getObject.CommandResult() != Result.Success)
        {
            return;
        }

        Mesh mesh = null;
        RhinoObject meshObject = null;
        int meshCount = 0;
        for (int i = 0; i < getObject.ObjectCount; i++)
        {
            var selected = getObject.Object(i).Object();
            if (selected?.Geometry is Mesh candidate)
            {
                // Counts every mesh but keeps only the last one, which matters only when there is
                // exactly one.
                meshCount++;
                mesh = candidate.DuplicateMesh();
                meshObject = selected;
            }
        }

        if (meshCount > 1)
        {
            RhinoApp.WriteLine(StringTable.CachedString1142());
            return;
        }

        if (mesh != null)
        {
            // Fewer than three vertices cannot form a face, so the mesh is refused before anything
            // is saved.
            if (mesh.Vertices.Count < 3)
            {
                RhinoApp.WriteLine(StringTable.CachedString1143());
                return;
            }

            var reference = new ExistingTerrainReference
            {
                TerrainMesh = mesh,
                CaptureTime = DateTime.UtcNow,
                TerrainBounds = mesh.GetBoundingBox(true),
                SourceVersion = mesh.Vertices.Count,
                SourceName = StringTable.CachedString1144() + mesh.Vertices.Count + StringTable.CachedString1145(),
            };
            ExistingTerrainReference.SaveToDocument(doc, reference);
            uint undo = doc.BeginUndoRecord(StringTable.CachedString1146());
            int added = 0;
            try
            {
                foreach (Point3f vertex in mesh.Vertices)
                {
                    var location = new Point3d(vertex.X, vertex.Y, vertex.Z);
                    if (SpotHeightBuilder.AddSpotHeight(doc, location, StringTable.GetString128(), StringTable.CachedString1070()) != Guid.Empty)
                    {
                        added++;
                    }
                }

                // Whether the source mesh is deleted depends on the Promote.DeleteOriginals
                // setting; the deletion happens inside the same undo record as the promotion.
                if (PluginSettings.Instance.Promote.DeleteOriginals)
                {
                    doc.Objects.Delete(meshObject.Id, true);
                }
            }
            finally
            {
                doc.EndUndoRecord(undo);
            }

            // The preview gets its own copy of the mesh, so the conduit does not hold the mesh
            // stored in the reference.
            MeshPreviewConduit.Instance.SetMesh(reference.TerrainMesh.DuplicateMesh());
            RhinoApp.WriteLine(StringTable.CachedString1147() + reference.SourceVersion + StringTable.CachedString1148() + added + StringTable.CachedString1149());
            doc.Views.Redraw();
            SendToPanel(reference.BuildSummaryText());
            LandArchGradePlugin.SyncDocumentState(doc);
            LandArchGradePlugin.Recalculate(doc, false);
            return;
        }

        var points = new List<(double, double, double)>();
        var breakLines = new List<List<(double, double, double)>>();
        var pointObjects = new List<RhinoObject>();
        var curveObjects = new List<(RhinoObject, List<Point3d>)>();
        for (int i = 0; i < getObject.ObjectCount; i++)
        {
            var objRef = getObject.Object(i);
            var selected = objRef.Object();
            if (selected == null)
            {
                continue;
            }

            // Objects already classified as terrain features are reported and skipped so that they
            // are not promoted twice.
            if (TerrainFeatureManager.ClassifyObject(selected) != null)
            {
                RhinoApp.WriteLine(StringTable.CachedString1150());
                continue;
            }

            if (selected.Geometry is Point point)
            {
                var location = point.Location;
                points.Add((location.X, location.Y, location.Z));
                pointObjects.Add(selected);
                continue;
            }

            var curve = objRef.Curve();
            if (curve == null)
            {
                continue;
            }

            var curvePoints = PromoteToTerrainCommand.ExtractPoints(curve, doc);
            // Curves are kept only when PromoteToTerrainCommand.ExtractPoints yields at least two
            // points. The same points feed the triangulation and the break line created later.
            if (curvePoints != null && curvePoints.Count >= 2)
            {
                var line = new List<(double, double, double)>();
                foreach (var curvePoint in curvePoints)
                {
                    line.Add((curvePoint.X, curvePoint.Y, curvePoint.Z));
                }
                breakLines.Add(line);
                curveObjects.Add((selected, curvePoints));
            }
        }

        // With no usable points or curves, nothing is saved or built.
        if (points.Count + curveObjects.Count == 0)
        {
            RhinoApp.WriteLine(StringTable.CachedString1151());
            return;
        }

        var buffer = new GeometryBuffer();
        buffer.Points.AddRange(points);
        buffer.PointGroups.AddRange(breakLines);
        var terrainMesh = TerrainMeshBuilder.BuildMesh(buffer);
        if (terrainMesh == null || terrainMesh.Vertices.Count < 3)
        {
            RhinoApp.WriteLine(StringTable.CachedString1152());
            return;
        }

        // The source name counts point objects and curve objects and adds a StringTable plural
        // suffix when a count is not exactly one.
        var terrain = new ExistingTerrainReference
        {
            TerrainMesh = terrainMesh,
            CaptureTime = DateTime.UtcNow,
            TerrainBounds = terrainMesh.GetBoundingBox(true),
            SourceVersion = terrainMesh.Vertices.Count,
            SourceName = pointObjects.Count + StringTable.CachedString1153() +
                (pointObjects.Count != 1 ? StringTable.CachedString1154() : StringTable.GetString128()) +
                StringTable.CachedString1155() + curveObjects.Count + StringTable.CachedString1156() +
                (curveObjects.Count != 1 ? StringTable.CachedString1154() : StringTable.GetString128()),
        };
        ExistingTerrainReference.SaveToDocument(doc, terrain);
        uint undoRecord = doc.BeginUndoRecord(StringTable.CachedString1146());
        bool deleteOriginals = PluginSettings.Instance.Promote.DeleteOriginals;
        int promoted = 0;
        try
        {
            // Originals are deleted only when their promotion returned a new id, so a failed
            // promotion leaves its source in place.
            foreach (var pointObject in pointObjects)
            {
                if (pointObject.Geometry is Point pointGeometry &&
                    SpotHeightBuilder.AddSpotHeight(doc, pointGeometry.Location, StringTable.GetString128(), StringTable.CachedString1070()) != Guid.Empty)
                {
                    promoted++;
                    if (deleteOriginals)
                    {
                        doc.Objects.Delete(pointObject.Id, true);
                    }
                }
            }

            foreach (var (curveObject, curvePoints) in curveObjects)
            {
                if (BreakLineCurveFactory.AddBreakLineCurve(doc, curvePoints, StringTable.GetString128(), StringTable.CachedString1070()) != Guid.Empty)
                {
                    promoted++;
                    if (deleteOriginals)
                    {
                        doc.Objects.Delete(curveObject.Id, true);
                    }
                }
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
        }

        MeshPreviewConduit.Instance.SetMesh(terrain.TerrainMesh.DuplicateMesh());
        RhinoApp.WriteLine(StringTable.CachedString1157() + terrain.SourceName + StringTable.CachedString1158() + terrain.SourceVersion + StringTable.CachedString1148() + promoted + StringTable.CachedString1159());
        doc.Views.Redraw();
        SendToPanel(terrain.BuildSummaryText());
        LandArchGradePlugin.SyncDocumentState(doc);
        LandArchGradePlugin.Recalculate(doc, false);
    }

    /// <summary>
    /// The value counts as on only when it equals the StringTable value, ignoring case. Grading
    /// toggles change settings and call BumpVersion; conduit toggles set the conduit directly. The
    /// section toggle also updates labels on idle. Settings are saved and the views redrawn on
    /// every call, even when the key matches nothing.
    /// </summary>
    private static void SetDisplayToggle(string key, string value)
    {
        bool enabled = string.Equals(value, StringTable.GetString49(), StringComparison.OrdinalIgnoreCase);
        var settings = PluginSettings.Instance;
        if (key == StringTable.CachedString984())
        {
            settings.Grading.ArrowsEnabled = enabled;
            settings.BumpVersion();
        }
        else if (key == StringTable.CachedString985())
        {
            settings.Grading.ShowLabels = enabled;
            settings.BumpVersion();
        }
        else if (key == StringTable.CachedString986())
        {
            ContourConduit.Instance.SetTopViewEnabled(enabled);
        }
        else if (key == StringTable.CachedString987())
        {
            ContourConduit.Instance.SetPerspectiveEnabled(enabled);
        }
        else if (key == StringTable.CachedString988())
        {
            settings.Grading.PerspLabelsEnabled = enabled;
            settings.BumpVersion();
        }
        else if (key == StringTable.CachedString989())
        {
            settings.Grading.PerspArrowsEnabled = enabled;
            settings.BumpVersion();
        }
        else if (key == StringTable.CachedString990())
        {
            settings.Grading.PlanObjectLabelsEnabled = enabled;
            settings.BumpVersion();
        }
        else if (key == StringTable.CachedString992())
        {
            settings.Grading.PerspObjectLabelsEnabled = enabled;
            settings.BumpVersion();
        }
        else if (key == StringTable.CachedString993())
        {
            TerrainDisplayConduit.Instance.Enabled = enabled;
        }
        else if (key == StringTable.CachedString994())
        {
            MeshPreviewConduit.Instance.Enabled = enabled;
        }
        else if (key == StringTable.CachedString995())
        {
            GradingConduit.Instance.SetPlanMode(enabled);
        }
        else if (key == StringTable.CachedString991())
        {
            GradingConduit.Instance.SetSectionMode(enabled);
            RhinoApp.Idle += QueueOnIdle(() =>
            {
                LandArchGradePlugin.SetLabelsEnabled(enabled);
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }, StringTable.GetString18());
        }

        settings.Save();
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>
    /// The decision is stored on idle and echoed back to the page with one of two StringTable
    /// values.
    /// </summary>
    private static void SetTermsAccepted(string value)
    {
        bool accepted = string.Equals(value, StringTable.GetString49(), StringComparison.OrdinalIgnoreCase);
        RhinoApp.Idle += QueueOnIdle(() =>
        {
            LandArchGradePlugin.SetTermsAccepted(accepted);
            SendToPanel(StringTable.CachedString1162() + (accepted ? StringTable.GetString49() : StringTable.GetString48()) + StringTable.GetString308());
        }, StringTable.GetString18());
    }

    /// <summary>
    /// Blank or whitespace versions are ignored; any other value is stored and saved immediately.
    /// </summary>
    private static void SaveTermsVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        var settings = PluginSettings.Instance;
        settings.Legal.TermsAcceptedVersion = version;
        settings.Save();
    }

    /// <summary>
    /// Builds the normal payload, without the limit-reached details that ShowLimitReached adds.
    /// </summary>
    private static void PushLicenseState()
    {
        string payload = LicenseManager.GetInstance().BuildPayload(false, null, null, null);
        SendToPanel(StringTable.CachedString996() + payload + StringTable.GetString34());
    }

    /// <summary>
    /// Queues PushLicenseState for the next idle; RunGuarded calls this after every guarded action
    /// that ran.
    /// </summary>
    internal static void QueueLicenseRefresh()
    {
        RhinoApp.Idle += LandArchGradePlugin.RunOnIdle(PushLicenseState, StringTable.GetString18());
    }

    /// <summary>
    /// Runs one licence operation at a time in the background and refreshes the panel afterwards.
    /// </summary>
    internal static void RunAsyncOnce(Func<Task> taskFactory, bool alwaysRefresh = true)
    {
        // The busy flag is checked and set on the calling thread, so a second request made before
        // the task starts is dropped.
        if (s_asyncBusy)
        {
            return;
        }

        s_asyncBusy = true;
        // With alwaysRefresh the start state is never compared, so a default is stored. Otherwise
        // the state before the call decides whether the page needs an update.
        var startState = alwaysRefresh ? default(Unit) : LicenseManager.GetInstance().GetState();
        Task.Run(async () =>
        {
            try
            {
                await taskFactory();
            }
            finally
            {
                // The flag is cleared before the refresh steps. If the task throws, the exception
                // leaves the lambda after the finally, and neither refresh below runs.
                s_asyncBusy = false;
            }

            LandArchGradePlugin.RefreshPanelState();
            if (alwaysRefresh || LicenseManager.GetInstance().GetState() != startState)
            {
                RhinoApp.Idle += QueueOnIdle(PushLicenseState, StringTable.GetString18());
            }
        });
    }

    private static void ValidateLicense()
    {
        RunAsyncOnce(() => LicenseManager.GetInstance().ValidateAsync(), true);
    }

    /// <summary>
    /// Handles the busy flag itself instead of using RunAsyncOnce, because a limit-reached result
    /// needs a different reply. An empty key, or a licence call already running, ends the request
    /// silently.
    /// </summary>
    private static void ActivateLicense(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || s_asyncBusy)
        {
            return;
        }

        s_asyncBusy = true;
        Task.Run(async () =>
        {
            try
            {
                var result = await LicenseManager.GetInstance().ActivateAsync(key);
                // On a limit-reached result, the page gets the limit details and the regular
                // licence push is skipped.
                if (result.GetIsLimitReached())
                {
                    RhinoApp.Idle += QueueOnIdle(() => ShowLimitReached(result), StringTable.GetString18());
                    return;
                }
            }
            finally
            {
                s_asyncBusy = false;
            }

            RhinoApp.Idle += QueueOnIdle(PushLicenseState, StringTable.GetString18());
        });
    }

    private static void ShowLimitReached(LicenseManager.ActivationResult result)
    {
        string payload = LicenseManager.GetInstance().BuildPayload(true, result.GetMessage(), result.GetMaxInstances(), result.GetActiveInstances());
        SendToPanel(StringTable.CachedString996() + payload + StringTable.GetString34());
    }

    /// <summary>
    /// Blank keys return before the busy check. Like ValidateLicense and DeactivateLicense, this
    /// always refreshes the page afterwards.
    /// </summary>
    private static void EvictAndActivateLicense(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        RunAsyncOnce(() => LicenseManager.GetInstance().EvictAndActivateAsync(key), true);
    }

    private static void DeactivateLicense()
    {
        RunAsyncOnce(() => LicenseManager.GetInstance().DeactivateAsync(), true);
    }

    /// <summary>
    /// A call made while another guarded action runs is dropped, with no message and no licence
    /// refresh. Exceptions are logged with the label, and the licence view is refreshed after every
    /// action that ran.
    /// </summary>
    private static void RunGuarded(Action action, string label)
    {
        if (s_guardedActionRunning)
        {
            return;
        }

        s_guardedActionRunning = true;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine(StringTable.GetString22() + label + StringTable.GetString368() + exception.Message);
        }
        finally
        {
            s_guardedActionRunning = false;
        }

        QueueLicenseRefresh();
    }

    /// <summary>
    /// Runs through RunGuarded; with no plugin instance, the action does nothing.
    /// </summary>
    private static void SyncTerrainSelection()
    {
        RunGuarded(() => LandArchGradePlugin.GetInstance()?.SyncTerrainSelection(), StringTable.CachedString997());
    }

    /// <summary>
    /// Hands the target to the operating system shell; any failure to start it is ignored.
    /// </summary>
    private static void OpenExternal(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each link command opens a fixed StringTable target through OpenExternal.
    /// </summary>
    private static void OpenPrimaryLink()
    {
        OpenExternal(StringTable.CachedString998());
    }

    private static void OpenTertiaryLink()
    {
        OpenExternal(StringTable.CachedString999());
    }

    private static void OpenSecondaryLink()
    {
        OpenExternal(StringTable.CachedString999());
    }

    /// <summary>
    /// Shape of the JSON that PatchRegion reads. Property names match case-insensitively through
    /// s_materialEntryReadOptions, and a missing property stays null.
    /// </summary>
    private class ObjectPatch
    {
        public string Label { get; set; }

        /// <summary>
        /// Nullable, so PatchRegion can tell a missing height from zero; both end up stored as 0.
        /// </summary>
        public double? Height { get; set; }

        public string Pattern { get; set; }

        public string Finish { get; set; }

        public string MaterialId { get; set; }
    }

    /// <summary>
    /// The writer fills this on the worker thread, and the commit reads it on the UI thread after
    /// the write finishes; it is the only link between the two steps.
    /// </summary>
    private sealed class ExportPlan
    {
        /// <summary>
        /// Assigned through out arguments by the DXF exporter; the IFC writer leaves it at zero.
        /// </summary>
        public int ObjectsSkipped;
        public List<string> SkipReasons;
        /// <summary>
        /// Pairs in commit order, main file first; the commit step moves each temporary file to its
        /// final path.
        /// </summary>
        public readonly List<(string TempPath, string FinalPath)> PendingCommits = new List<(string TempPath, string FinalPath)>();
    }
}
