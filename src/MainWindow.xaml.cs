/*
 * Code-behind for a settings window with five pages: shortcuts, tools, updates, general and
 * license; the nav buttons switch between them through SelectSettingsTab. On the shortcuts page,
 * clicking a slot puts the window in capture mode (_capture set and the polling timer started).
 * The next key can arrive through the WndProc hook, the preview key handlers, the host's low-level
 * hook via HandleGlobalCapturedKey, or the Print Screen poll, and every path ends in
 * ApplyShortcut, which writes to ShortcutManager, records slot errors, leaves capture mode and
 * rebuilds the rows. The tools page edits the ToolLayoutSettings object it was given in place,
 * through toggles, arrow buttons or drag and drop, then raises ToolLayoutChanged and rebuilds its
 * rows. The host pushes state in through the public Set methods and receives changes through the
 * events, while language changes re-run all localized text.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using QuickPen.App.Domain;
using QuickPen.App.Infrastructure;
using QuickPen.App.Localization;
using QuickPen.App.Native;
using QuickPen.App.RadialMenu;
using System.Windows.Interop;
using System.Threading.Tasks;
using QuickPen.App.Updates;
using Point = System.Windows.Point;
using SystemDrawing = System.Drawing;
using Key = System.Windows.Input.Key;

namespace QuickPen.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pixels scrolled per wheel notch on the shortcuts list; one notch of 120 delta moves 24
    /// pixels.
    /// </summary>
    private const double ShortcutsScrollPixelsPerNotch = 24d;
    private const double ToolsScrollPixelsPerNotch = 24d;
    /// <summary>
    /// Win32 key-down message ids checked in CaptureWndProcHook; WM_SYSKEYDOWN is the form that
    /// arrives while Alt is held, so both are needed to capture Alt combinations.
    /// </summary>
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    /// <summary>
    /// Win32 virtual-key code for Print Screen, polled by PollCaptureSpecialKeys through
    /// GetAsyncKeyState.
    /// </summary>
    private const int VkSnapshot = 0x2C;

    private readonly ShortcutManager _shortcutManager;
    /// <summary>
    /// Shared icon loader for the shortcut rows and for both levels of the tool rows.
    /// </summary>
    private readonly RadialMenuImageLoader _imageLoader = new();
    /// <summary>
    /// Native key-state source used only on the Print Screen paths, where its modifier readings are
    /// OR'd into the WPF keyboard state.
    /// </summary>
    private readonly NativeInput _nativeInput = new();
    /// <summary>
    /// Runs only while a capture is active: StartCapture starts it, and every path that ends a
    /// capture stops it, including the Tick handler itself once _capture is null.
    /// </summary>
    private readonly DispatcherTimer _capturePollingTimer;
    /// <summary>
    /// Full, unfiltered shortcut row list rebuilt by BuildRows; ApplyFilter derives the displayed
    /// groups from it without changing it.
    /// </summary>
    private readonly List<ShortcutRowVm> _allRows = [];
    /// <summary>
    /// Per-slot error text keyed by SlotKey, case-insensitively; an entry survives row rebuilds
    /// until ApplyShortcut runs for that slot or Reset clears every entry.
    /// </summary>
    private readonly Dictionary<string, string> _slotErrors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tool rows rebuilt by RebuildToolRows; only a copy of this list is handed to the UI.
    /// </summary>
    private readonly List<ToolLayoutItemVm> _toolRows = [];
    /// <summary>
    /// Ids of tools the user expanded; kept here because RebuildToolRows recreates every view model
    /// and would otherwise lose the expanded state.
    /// </summary>
    private readonly HashSet<string> _expandedToolIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Action left out of the shortcut list by BuildRows, matched case-insensitively, so it cannot
    /// be rebound from this page.
    /// </summary>
    private const string HiddenShortcutActionId = "App.OpenRadialMenu";

    /// <summary>
    /// Non-null means capture mode is on, naming the action and whether the local or global slot is
    /// being set; every key path checks this first and does nothing without it.
    /// </summary>
    private ShortcutCaptureTarget? _capture;
    private ToolLayoutSettings _toolLayout = new();
    /// <summary>
    /// Print Screen can be seen by both the key-up handler and the polling timer; this flag makes
    /// one press apply only once. StartCapture and a successful apply clear it, and so does the
    /// poll once the key is no longer reported.
    /// </summary>
    private bool _printScreenConsumedDuringCapture;
    /// <summary>
    /// Drag state: a pending item is recorded on mouse down and becomes the dragging item only
    /// after the pointer passes the system drag distance; drop handlers read only the dragging
    /// fields.
    /// </summary>
    private ToolLayoutItemVm? _draggingParent;
    private SubtoolLayoutItemVm? _draggingSubtool;
    private ToolLayoutItemVm? _pendingParentDrag;
    private SubtoolLayoutItemVm? _pendingSubtoolDrag;
    /// <summary>
    /// Mouse-down position in window coordinates, cleared once a drag actually starts.
    /// </summary>
    private Point? _dragStartPoint;
    /// <summary>
    /// Set while code assigns the language combo, so LanguageComboBox_OnSelectionChanged does not
    /// treat that assignment as a user choice.
    /// </summary>
    private bool _isUpdatingLanguageSelection;
    /// <summary>
    /// Cached so RefreshLicensePlanText can redraw the plan label after a language change without
    /// the host calling SetLicenseStatus again.
    /// </summary>
    private bool _isProPlan;

    public MainWindow(ShortcutManager shortcutManager)
    {
        _shortcutManager = shortcutManager;
        InitializeComponent();
        // Runs the static text pass again once the window is loaded, because LocalizeElementTree
        // can only reach elements that exist in the visual tree at the time of the walk.
        Loaded += (_, _) => ApplyLocalizedStaticText();
        ApplyWindowIconFromExecutable();
        // The placeholder is real text in the box; ApplyFilter and RebuildToolRows treat text
        // equal to it as an empty search.
        SearchTextBox.Text = SearchPlaceholder;
        ToolsSearchTextBox.Text = ToolsSearchPlaceholder;
        // Preview events tunnel down before focused controls handle them, so in capture mode keys
        // such as Tab, Space or Enter become the shortcut instead of moving focus or clicking.
        PreviewKeyDown += OnPreviewKeyDownCapture;
        PreviewKeyUp += OnPreviewKeyUpCapture;

        // The HwndSource exists only after SourceInitialized, so the hook is added here; it sees
        // raw key messages before WPF turns them into key events.
        SourceInitialized += (_, _) =>
        {
            if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
            {
                hwndSource.AddHook(CaptureWndProcHook);
            }
        };

        IsVisibleChanged += (_, _) =>
        {
            // Quando a janela fica oculta, cancela a captura e avisa o host para
            // soltar os hooks (senão ficam engolindo teclas no background).
            if (!IsVisible && _capture != null)
            {
                _capture = null;
                _capturePollingTimer.Stop();
                ShortcutCaptureStateChanged?.Invoke(false);
            }
        };

        // The lambdas above already reference this timer, but they only run after construction
        // ends, by which point the field is assigned. A 40 ms interval gives about 25 Print Screen
        // polls per second.
        _capturePollingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        _capturePollingTimer.Tick += (_, _) => PollCaptureSpecialKeys();

        // Every later language switch, whether from this window's combo or from elsewhere, reaches
        // OnLanguageChanged through this subscription.
        AppLocalization.Current.LanguageChanged += OnLanguageChanged;
        // Order matters: the combo is bound before text is applied, and BuildRows fills _allRows
        // before ApplyFilter reads it; the last call opens the window on the General page.
        BindLanguageOptions();
        ApplyLocalizedStaticText();
        BuildRows();
        ApplyFilter();
        NavGeneral_OnClick(this, new RoutedEventArgs());
    }

    private void ApplyWindowIconFromExecutable()
    {
        // Tries the icon associated with the running executable, then assets\icon.ico next to the
        // app. If neither yields an icon or any step throws, the window keeps its default icon.
        try
        {
            // 1) ícone associado ao executável
            SystemDrawing.Icon? icon = null;
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                icon = SystemDrawing.Icon.ExtractAssociatedIcon(exePath);
            }

            // 2) fallback em assets\icon.ico
            if (icon is null)
            {
                var icoPath = Path.Combine(AppContext.BaseDirectory, "assets", "icon.ico");
                if (File.Exists(icoPath))
                {
                    icon = new SystemDrawing.Icon(icoPath);
                }
            }

            if (icon is null)
            {
                return;
            }

            using (icon)
            {
                // The bitmap is made from the icon handle inside the using block, while the handle
                // is still valid and before the icon is disposed.
                var imageSource = Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the image read-only and usable from any thread, as WPF requires
                // for shared frozen resources.
                imageSource.Freeze();
                Icon = imageSource;
            }
        }
        catch
        {
            // Mantem icone padrao da janela em caso de erro ao extrair/carregar.
        }
    }

    /// <summary>
    /// Read from localization on every access, so placeholder comparisons always use the current
    /// language; OnLanguageChanged resets both boxes, because a placeholder left in the old
    /// language would be treated as a search term.
    /// </summary>
    private string SearchPlaceholder => AppLocalization.Current.Get("settings.search_shortcuts");
    private string ToolsSearchPlaceholder => AppLocalization.Current.Get("settings.search_tools");

    /// <summary>
    /// These events are the window's only way to send data out. ToolLayoutChanged passes the same
    /// ToolLayoutSettings instance the window keeps editing, not a copy made here.
    /// </summary>
    public event Action<UpdateSettingsSnapshot>? UpdateSettingsSaved;
    public event Action<GeneralSettingsSnapshot>? GeneralSettingsSaved;
    /// <summary>
    /// Declared as a Func returning Task so CheckForUpdatesButton_OnClick can await the host and
    /// catch its exceptions.
    /// </summary>
    public event Func<UpdateSettingsSnapshot, Task>? CheckForUpdatesRequested;
    public event Action? ShortcutsChanged;
    public event Action<ToolLayoutSettings>? ToolLayoutChanged;
    public event Action? ToolLayoutResetRequested;
    /// <summary>
    /// Raised with true when a capture starts and with false whenever one ends (apply, error,
    /// reset, or the window hiding), so the host can tie its keyboard hooks to capture mode.
    /// </summary>
    public event Action<bool>? ShortcutCaptureStateChanged;
    public event Action<string>? LicenseActivationRequested;
    public event Action? LicenseRemovalRequested;
    public event Action? BuyProRequested;
    public event Action? OpenManualRequested;

    /// <summary>Indica se a janela está capturando uma combinação de teclas.</summary>
    public bool IsCapturingShortcut => _capture != null;

    public void SetCurrentReleaseInfo(string version, DateTimeOffset releaseDateUtc)
    {
        // A blank version shows "-", and so does DateTimeOffset.MinValue, which is treated as "no
        // date"; any other date is shown in local time with its UTC offset.
        CurrentVersionValue.Text = string.IsNullOrWhiteSpace(version) ? "-" : version;
        ReleaseDateValue.Text = releaseDateUtc == DateTimeOffset.MinValue
            ? "-"
            : releaseDateUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
    }

    public void SetUpdateSettings(UpdateSettingsSnapshot settings)
    {
        AutoUpdateOnStartupCheckBox.IsChecked = settings.AutoUpdateOnStartup;
        InstallAlphaReleasesCheckBox.IsChecked = settings.InstallAlphaReleases;
        InstallBetaReleasesCheckBox.IsChecked = settings.InstallBetaReleases;
    }

    public void SetUpdateStatus(string status)
    {
        // The status is inserted into the localized "status.prefix" template. Callers in this
        // class pass plain words such as "saved", "checking" or "error", except OnLanguageChanged,
        // which passes the localized idle text.
        UpdateStatusValue.Text = AppLocalization.Current.Format("status.prefix", status);
    }

    public void SetGeneralSettings(GeneralSettingsSnapshot settings)
    {
        StartWithWindowsCheckBox.IsChecked = settings.StartWithWindows;
        ShowOverlayIconCheckBox.IsChecked = settings.ShowOverlayIcon;
        // Goes through SelectLanguageCode so showing the saved language does not itself switch the
        // app language.
        SelectLanguageCode(settings.LanguageCode);
    }

    private void NavShortcuts_OnClick(object sender, RoutedEventArgs e)
    {
        SelectSettingsTab(SettingsTab.Shortcuts);
    }

    private void NavTools_OnClick(object sender, RoutedEventArgs e)
    {
        SelectSettingsTab(SettingsTab.Tools);
    }

    private void NavUpdates_OnClick(object sender, RoutedEventArgs e)
    {
        SelectSettingsTab(SettingsTab.Updates);
    }

    private void NavGeneral_OnClick(object sender, RoutedEventArgs e)
    {
        SelectSettingsTab(SettingsTab.General);
    }

    private void NavLicense_OnClick(object sender, RoutedEventArgs e)
    {
        SelectSettingsTab(SettingsTab.License);
    }

    private void SelectSettingsTab(SettingsTab tab)
    {
        // Page visibility, nav highlight and nav text colour are all set from the same comparison,
        // so exactly one page and one nav entry are active; a new tab needs an enum value and one
        // line in each of the three blocks.
        ShortcutsPage.Visibility = tab == SettingsTab.Shortcuts ? Visibility.Visible : Visibility.Collapsed;
        ToolsPage.Visibility = tab == SettingsTab.Tools ? Visibility.Visible : Visibility.Collapsed;
        UpdatesPage.Visibility = tab == SettingsTab.Updates ? Visibility.Visible : Visibility.Collapsed;
        GeneralPage.Visibility = tab == SettingsTab.General ? Visibility.Visible : Visibility.Collapsed;
        LicensePage.Visibility = tab == SettingsTab.License ? Visibility.Visible : Visibility.Collapsed;

        var activeFill = new SolidColorBrush(Color.FromRgb(29, 78, 216)); // #1D4ED8
        var inactiveFill = Brushes.Transparent;
        ShortcutsNavHighlight.Background = tab == SettingsTab.Shortcuts ? activeFill : inactiveFill;
        ToolsNavHighlight.Background = tab == SettingsTab.Tools ? activeFill : inactiveFill;
        UpdatesNavHighlight.Background = tab == SettingsTab.Updates ? activeFill : inactiveFill;
        GeneralNavHighlight.Background = tab == SettingsTab.General ? activeFill : inactiveFill;
        LicenseNavHighlight.Background = tab == SettingsTab.License ? activeFill : inactiveFill;

        var activeText = Brushes.White;
        var inactiveText = new SolidColorBrush(Color.FromRgb(168, 179, 199));
        NavShortcuts.Foreground = tab == SettingsTab.Shortcuts ? activeText : inactiveText;
        NavTools.Foreground = tab == SettingsTab.Tools ? activeText : inactiveText;
        NavUpdates.Foreground = tab == SettingsTab.Updates ? activeText : inactiveText;
        NavGeneral.Foreground = tab == SettingsTab.General ? activeText : inactiveText;
        NavLicense.Foreground = tab == SettingsTab.License ? activeText : inactiveText;
    }

    public void SetLicenseStatus(bool isPro, string? email)
    {
        // Cached before the text refresh, which reads it.
        _isProPlan = isPro;
        RefreshLicensePlanText();
        LicensePlanText.Foreground = new SolidColorBrush(
            isPro
                ? Color.FromRgb(52, 211, 153)   // #34D399 green
                : Color.FromRgb(229, 231, 235)); // #E5E7EB light

        // The email appears only for Pro with a non-blank value; in every other case the label is
        // emptied.
        LicenseEmailText.Text = isPro && !string.IsNullOrWhiteSpace(email) ? email! : string.Empty;

        // Remove button is only enabled for the Pro plan
        RemoveLicenseButton.IsEnabled = isPro;

        // Show buy button only for Free plan
        BuyProButton.Visibility = isPro ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshLicensePlanText()
    {
        LicensePlanText.Text = AppLocalization.Current.Get(_isProPlan ? "license.plan.pro" : "license.plan.free");
    }

    public void ShowLicenseFeedback(string message, bool isError)
    {
        // The message stays visible after later calls, which replace only its text and colour.
        LicenseFeedbackText.Text = message;
        LicenseFeedbackText.Foreground = new SolidColorBrush(
            isError
                ? Color.FromRgb(248, 113, 113)   // #F87171 red
                : Color.FromRgb(52, 211, 153));   // #34D399 green
        LicenseFeedbackText.Visibility = Visibility.Visible;
    }

    private void ActivateLicenseButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The key is trimmed; an empty key gets local feedback and never reaches
        // LicenseActivationRequested.
        var key = LicenseKeyTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowLicenseFeedback("Please paste your activation key.", isError: true);
            return;
        }
        LicenseActivationRequested?.Invoke(key);
    }

    private void RemoveLicenseButton_OnClick(object sender, RoutedEventArgs e)
    {
        LicenseRemovalRequested?.Invoke();
    }

    private void BuyProButton_OnClick(object sender, RoutedEventArgs e)
    {
        BuyProRequested?.Invoke();
    }

    private void OpenManualButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenManualRequested?.Invoke();
    }

    public void SetToolLayout(ToolLayoutSettings settings)
    {
        // Keeps the caller's object by reference; the toggle, move and drop handlers change it in
        // place and hand the same object back through ToolLayoutChanged.
        _toolLayout = settings;
        RebuildToolRows();
    }

    private void BuildRows()
    {
        // Rebuilds every row from the manager's current bindings plus the window's capture and
        // error state. The row view models have no change notification, so this followed by
        // ApplyFilter is how any shortcut change reaches the screen.
        _allRows.Clear();
        var visibleDefinitions = _shortcutManager.Definitions
            .Where(d => !d.ActionId.Equals(HiddenShortcutActionId, StringComparison.OrdinalIgnoreCase));

        foreach (var definition in visibleDefinitions)
        {
            var binding = _shortcutManager.GetBinding(definition.ActionId);

            var localSlotKey = SlotKey(definition.ActionId, false);
            var globalSlotKey = SlotKey(definition.ActionId, true);

            // Only the slot whose action and scope match _capture shows the "press" prompt; the
            // other slot of the same row keeps its binding text.
            var capturingLocal = _capture != null && _capture.RowActionId == definition.ActionId && !_capture.IsGlobal;
            var capturingGlobal = _capture != null && _capture.RowActionId == definition.ActionId && _capture.IsGlobal;

            // Missing errors become empty strings, so the checks below can use Length and the
            // error join can drop them.
            var localError = _slotErrors.TryGetValue(localSlotKey, out var le) ? le : string.Empty;
            var globalError = _slotErrors.TryGetValue(globalSlotKey, out var ge) ? ge : string.Empty;

            // A slot with an error gets a red border instead of the slate one. ErrorMessage joins
            // the non-empty local and global errors with " | ", for example "E1 | E2", or just
            // "E1" when only the local slot failed.
            _allRows.Add(new ShortcutRowVm
            {
                ActionId = definition.ActionId,
                Group = definition.Group,
                Name = definition.Name,
                Description = definition.Description ?? string.Empty,
                Icon = definition.IconPath is null ? null : _imageLoader.Load(definition.IconPath),
                LocalDisplay = BuildSlotDisplay(binding.Local, capturingLocal),
                GlobalDisplay = BuildSlotDisplay(binding.Global, capturingGlobal),
                LocalBorder = localError.Length > 0 ? new SolidColorBrush(Color.FromRgb(239, 68, 68)) : new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                GlobalBorder = globalError.Length > 0 ? new SolidColorBrush(Color.FromRgb(239, 68, 68)) : new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                SearchBlob = BuildSearchBlob(definition, binding),
                ErrorMessage = string.Join(" | ", new[] { localError, globalError }.Where(item => !string.IsNullOrWhiteSpace(item))),
                ErrorVisible = localError.Length > 0 || globalError.Length > 0 ? Visibility.Visible : Visibility.Collapsed
            });
        }
    }

    private static string BuildSearchBlob(ShortcutActionDefinition definition, ShortcutBinding binding)
    {
        // One space-joined string of name, description, group and both bindings as formatted by
        // FormatForSearch, so a single substring test matches text and key bindings alike.
        return string.Join(' ', new[]
        {
            definition.Name,
            definition.Description ?? string.Empty,
            definition.Group,
            ShortcutManager.FormatForSearch(binding.Local),
            ShortcutManager.FormatForSearch(binding.Global)
        });
    }

    private static string BuildSlotDisplay(ShortcutChord? chord, bool capturing)
    {
        // The capture prompt takes priority over an existing chord, so a slot being captured shows
        // the prompt even when it is bound.
        if (capturing)
        {
            return AppLocalization.Current.Get("settings.shortcuts.slot.press");
        }

        if (chord is null)
        {
            return AppLocalization.Current.Get("settings.shortcuts.slot.click_to_set");
        }

        // Each token is bracketed and joined with " + "; tokens Ctrl, Shift and P render as
        // "[Ctrl] + [Shift] + [P]".
        var tokens = ShortcutManager.Tokenize(chord);
        return string.Join(" + ", tokens.Select(token => $"[{token}]"));
    }

    private void SearchTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void SearchTextBox_OnGotFocus(object sender, RoutedEventArgs e)
    {
        // Clears the box only when it holds exactly the current placeholder, so real search text
        // survives focusing; the change fires TextChanged and so ApplyFilter.
        if (string.Equals(SearchTextBox.Text, SearchPlaceholder, StringComparison.Ordinal))
        {
            SearchTextBox.Text = string.Empty;
        }
    }

    private void SearchTextBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        // Puts the placeholder back when the box is left blank; ApplyFilter then sees the
        // placeholder and shows every row.
        if (string.IsNullOrWhiteSpace(SearchTextBox.Text))
        {
            SearchTextBox.Text = SearchPlaceholder;
        }
    }

    private void ApplyFilter()
    {
        // Text is trimmed, and the placeholder counts as no search.
        var search = SearchTextBox.Text?.Trim();
        if (string.Equals(search, SearchPlaceholder, StringComparison.Ordinal))
        {
            search = string.Empty;
        }

        // With no search, the full list is used directly. Otherwise the filter keeps rows whose
        // SearchBlob contains the text, ignoring case.
        var filtered = string.IsNullOrWhiteSpace(search)
            ? _allRows
            : _allRows.Where(row => row.SearchBlob.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();

        // GroupBy keeps groups in the order their first row appears, so the group order follows
        // the manager's definition order; a new list is assigned on every call so the view
        // reloads.
        var grouped = filtered
            .GroupBy(row => row.Group)
            .Select(group => new ShortcutGroupVm(group.Key, group.ToList()))
            .ToList();

        ShortcutGroupsList.ItemsSource = grouped;
    }

    private void ResetAllButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Resets bindings, drops all slot errors and ends any capture; the false notification is
        // raised only when a capture was actually active.
        _shortcutManager.ResetToDefaults();
        _slotErrors.Clear();
        if (_capture != null) ShortcutCaptureStateChanged?.Invoke(false);
        _capture = null;
        _capturePollingTimer.Stop();
        BuildRows();
        ApplyFilter();
        ShortcutsChanged?.Invoke();
    }

    private void LocalSlot_OnClick(object sender, RoutedEventArgs e)
    {
        // Slot buttons carry their row view model in Tag. Clicking another slot during a capture
        // simply replaces the current capture target.
        if (sender is Button { Tag: ShortcutRowVm row })
        {
            StartCapture(row.ActionId, isGlobal: false);
        }
    }

    private void GlobalSlot_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ShortcutRowVm row })
        {
            StartCapture(row.ActionId, isGlobal: true);
        }
    }

    private void EditLocal_OnClick(object sender, RoutedEventArgs e)
    {
        LocalSlot_OnClick(sender, e);
    }

    private void EditGlobal_OnClick(object sender, RoutedEventArgs e)
    {
        GlobalSlot_OnClick(sender, e);
    }

    private void RemoveLocal_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ShortcutRowVm row })
        {
            // Removal is a null chord sent through the same validation as a new one, so if the
            // manager rejects it the error shows on that slot.
            ApplyShortcut(row.ActionId, isGlobal: false, chord: null);
        }
    }

    private void RemoveGlobal_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ShortcutRowVm row })
        {
            ApplyShortcut(row.ActionId, isGlobal: true, chord: null);
        }
    }

    private void StartCapture(string actionId, bool isGlobal)
    {
        // Replaces any capture in progress and clears the Print Screen flag, so a press left over
        // from an earlier capture does not count.
        _capture = new ShortcutCaptureTarget(actionId, isGlobal);
        _printScreenConsumedDuringCapture = false;
        _capturePollingTimer.Start();
        ShortcutCaptureStateChanged?.Invoke(true);
        // Rebuilding shows the "press" prompt in the chosen slot.
        BuildRows();
        ApplyFilter();
    }

    /// <summary>
    /// Chamado quando um hook de teclado low-level captura a tecla durante
    /// o modo de captura. Garante suporte universal a PrintScreen/Insert/Multimedia.
    /// </summary>
    public void HandleGlobalCapturedKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        // Does nothing outside capture mode. Unlike the WndProc path, this one does not skip bare
        // modifier keys; it applies whatever key and modifiers the host reports.
        if (_capture is null) return;
        AppLogger.Info($"Shortcut capture (LL hook): action='{_capture.RowActionId}' global={_capture.IsGlobal} " +
                       $"key={key} modifiers={modifiers}");

        // Esc cancela sem salvar
        if (key == System.Windows.Input.Key.Escape)
        {
            // A null chord is the same call the Remove buttons make for this slot.
            ApplyShortcut(_capture.RowActionId, _capture.IsGlobal, chord: null);
            return;
        }

        var chord = new ShortcutChord(key, modifiers);
        ApplyShortcut(_capture.RowActionId, _capture.IsGlobal, chord);
    }

    // Captura low-level via window WndProc: garante suporte para todas as teclas,
    // inclusive Print Screen, Insert e mídia, independentemente do pipeline WPF.
    private IntPtr CaptureWndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Outside capture mode, and for every message other than a key-down, returns zero with
        // handled left false so WPF processes the message normally.
        if (_capture is null || (msg != WmKeyDown && msg != WmSysKeyDown))
        {
            return IntPtr.Zero;
        }

        // For key-down messages, wParam holds the Win32 virtual-key code.
        var virtualKey = (uint)wParam;

        // Ignora teclas não mapeadas e modificadores isolados
        var directKey = KeyInterop.KeyFromVirtualKey((int)virtualKey);
        // Unmapped keys, the System marker and bare modifier keys are let through, so pressing
        // Ctrl on its own does not end the capture; the combination is taken when its non-modifier
        // key arrives.
        if (directKey == Key.None || directKey is
                Key.System or
                Key.RWin or Key.LWin or
                Key.LeftCtrl or Key.RightCtrl or
                Key.LeftAlt or Key.RightAlt or
                Key.LeftShift or Key.RightShift)
        {
            return IntPtr.Zero;
        }

        // The modifiers come from WPF's keyboard state at the moment this message is handled.
        var captureModifiers = ResolveCurrentModifiers();

        // Marking the message handled keeps WPF from raising key events for it, so
        // OnPreviewKeyDownCapture does not apply the same key a second time.
        handled = true;

        if (directKey == Key.Escape)
        {
            ApplyShortcut(_capture.RowActionId, _capture.IsGlobal, chord: null);
            return (IntPtr)1;
        }

        var chord = new ShortcutChord(directKey, captureModifiers);
        ApplyShortcut(_capture.RowActionId, _capture.IsGlobal, chord);
        return (IntPtr)1;
    }

    private void OnPreviewKeyDownCapture(object sender, KeyEventArgs e)
    {
        // This path handles keys that reach WPF, such as those the WndProc hook lets through or
        // never sees.
        if (_capture is null)
        {
            return;
        }

        // Handled is set before any filtering, so even a bare modifier pressed during a capture
        // reaches no control.
        e.Handled = true;
        var key = ResolveShortcutKey(e);
        var modifiers = ResolveCurrentModifiers();

        // Bare modifiers are swallowed without ending the capture, which keeps waiting for the
        // main key.
        if (key is Key.LWin or Key.RWin or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift)
        {
            return;
        }

        // Esc sends a null chord, the same as the Remove buttons.
        if (key == Key.Escape)
        {
            ApplyShortcut(_capture.RowActionId, _capture.IsGlobal, chord: null);
            return;
        }

        // Teclas que o WPF ou a janela deixaram passar mas não conseguimos mapear.
        // Mostra erro e cancela — o chamador deve tentar outra combinação.
        if (key is Key.None or Key.DeadCharProcessed or Key.ImeProcessed)
        {
            // The error is written directly instead of through ApplyShortcut, so the slot's
            // existing binding stays unchanged while the capture ends.
            _slotErrors[SlotKey(_capture.RowActionId, _capture.IsGlobal)] =
                $"Tecla nao reconhecida (e.Key={e.Key}, SystemKey={e.SystemKey}). Tente outra combinacao.";
            _capture = null;
            _capturePollingTimer.Stop();
            ShortcutCaptureStateChanged?.Invoke(false);
            BuildRows();
            ApplyFilter();
            return;
        }

        var chord = new ShortcutChord(key, modifiers);
        ApplyShortcut(_capture.RowActionId, _capture.IsGlobal, chord);
    }

    private void OnPreviewKeyUpCapture(object sender, KeyEventArgs e)
    {
        if (_capture is null)
        {
            return;
        }

        // Alt-held key-ups report the real key in SystemKey, so that field is used when Key is
        // System.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key != Key.PrintScreen)
        {
            return;
        }

        // Print Screen key-up is marked handled even when it was already applied, so no control
        // reacts to it.
        e.Handled = true;

        if (_printScreenConsumedDuringCapture)
        {
            return;
        }

        var modifiers = ResolveCurrentModifiers();
        // A modifier counts if either WPF's keyboard state or the native check reports it.
        if (_nativeInput.IsControlPressed())
        {
            modifiers |= ModifierKeys.Control;
        }

        if (_nativeInput.IsAltPressed())
        {
            modifiers |= ModifierKeys.Alt;
        }

        if (_nativeInput.IsShiftPressed())
        {
            modifiers |= ModifierKeys.Shift;
        }

        if (_nativeInput.IsWindowsPressed())
        {
            modifiers |= ModifierKeys.Windows;
        }

        // The flag is set before applying, so the polling timer cannot apply the same press again.
        _printScreenConsumedDuringCapture = true;
        var chord = new ShortcutChord(Key.PrintScreen, modifiers);
        ApplyShortcut(_capture.RowActionId, _capture.IsGlobal, chord);
    }

    private void ApplyShortcut(string actionId, bool isGlobal, ShortcutChord? chord)
    {
        // The slot's previous error is cleared first, so a successful retry removes the red
        // border.
        var slot = SlotKey(actionId, isGlobal);
        _slotErrors.Remove(slot);

        // error is declared in the first branch and filled by whichever Try method runs.
        var ok = isGlobal
            ? _shortcutManager.TrySetGlobal(actionId, chord, out var error)
            : _shortcutManager.TrySetLocal(actionId, chord, out error);

        // On rejection, the message (or "Invalid shortcut." when the manager gives none) is stored
        // and the capture ends without ShortcutsChanged. The user has to click the slot again to
        // retry.
        if (!ok)
        {
            _slotErrors[slot] = error ?? "Invalid shortcut.";
            _capture = null;
            _capturePollingTimer.Stop();
            ShortcutCaptureStateChanged?.Invoke(false);
            BuildRows();
            ApplyFilter();
            return;
        }

        // On success the capture ends, the Print Screen flag is cleared, the rows show the new
        // binding, and ShortcutsChanged is raised after the rebuild.
        _capture = null;
        _capturePollingTimer.Stop();
        _printScreenConsumedDuringCapture = false;
        ShortcutCaptureStateChanged?.Invoke(false);
        BuildRows();
        ApplyFilter();
        ShortcutsChanged?.Invoke();
    }

    private void PollCaptureSpecialKeys()
    {
        // If the capture ended without the timer being stopped, the first tick stops it.
        if (_capture is null)
        {
            _capturePollingTimer.Stop();
            _printScreenConsumedDuringCapture = false;
            return;
        }

        // The high bit (0x8000) means the key is down now; the low bit (0x0001) means it was
        // pressed since the last call. A press and release that both fall between two ticks
        // therefore still shows as 0x0001 and is caught.
        var printScreenState = NativeMethods.GetAsyncKeyState(VkSnapshot);
        var printScreenPressed = (printScreenState & 0x8000) != 0;
        var printScreenLatched = (printScreenState & 0x0001) != 0;
        // Once neither bit is set, the flag is cleared so a later press counts again.
        if (!printScreenPressed && !printScreenLatched)
        {
            _printScreenConsumedDuringCapture = false;
            return;
        }

        if (_printScreenConsumedDuringCapture)
        {
            return;
        }

        var modifiers = ResolveCurrentModifiers();
        if (_nativeInput.IsControlPressed())
        {
            modifiers |= ModifierKeys.Control;
        }

        if (_nativeInput.IsAltPressed())
        {
            modifiers |= ModifierKeys.Alt;
        }

        if (_nativeInput.IsShiftPressed())
        {
            modifiers |= ModifierKeys.Shift;
        }

        if (_nativeInput.IsWindowsPressed())
        {
            modifiers |= ModifierKeys.Windows;
        }

        // Set before ApplyShortcut, so the key-up handler cannot apply the same press again.
        _printScreenConsumedDuringCapture = true;

        var chord = new ShortcutChord(Key.PrintScreen, modifiers);
        ApplyShortcut(_capture.RowActionId, _capture.IsGlobal, chord);
    }

    /// <summary>
    /// Builds the _slotErrors key from the action id plus G or L; ("A", true) gives "A|G" and ("A",
    /// false) gives "A|L".
    /// </summary>
    private static string SlotKey(string actionId, bool isGlobal) => $"{actionId}|{(isGlobal ? "G" : "L")}";

    private static Key ResolveShortcutKey(KeyEventArgs e)
    {
        // While Print Screen is held, any key-down is reported as Print Screen, whatever e.Key
        // says.
        if (Keyboard.IsKeyDown(Key.PrintScreen))
        {
            return Key.PrintScreen;
        }

        // For Alt combinations (System) and input handled by an input method (ImeProcessed), the
        // real key is taken from ImeProcessedKey first, then SystemKey. If both are None, the
        // marker value is returned and OnPreviewKeyDownCapture treats it as unrecognised.
        if (e.Key is Key.System or Key.ImeProcessed)
        {
            if (e.ImeProcessedKey != Key.None)
            {
                return e.ImeProcessedKey;
            }

            if (e.SystemKey != Key.None)
            {
                return e.SystemKey;
            }
        }

        return e.Key;
    }

    /// <summary>
    /// Left and right variants are merged, so Ctrl with Right Shift gives Control | Shift. The
    /// order of the ORs has no effect on the result.
    /// </summary>
    private static ModifierKeys ResolveCurrentModifiers()
    {
        var modifiers = ModifierKeys.None;

        var control = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        var shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        var alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
        var windows = Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin);

        if (control)
        {
            modifiers |= ModifierKeys.Control;
        }

        if (alt)
        {
            modifiers |= ModifierKeys.Alt;
        }

        if (shift)
        {
            modifiers |= ModifierKeys.Shift;
        }

        if (windows)
        {
            modifiers |= ModifierKeys.Windows;
        }

        return modifiers;
    }

    private void SaveUpdatesSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        // An unchecked or indeterminate (null) box counts as false.
        var snapshot = new UpdateSettingsSnapshot(
            AutoUpdateOnStartupCheckBox.IsChecked ?? false,
            InstallAlphaReleasesCheckBox.IsChecked ?? false,
            InstallBetaReleasesCheckBox.IsChecked ?? false);

        UpdateSettingsSaved?.Invoke(snapshot);
        // The "saved" status is shown right after the event is raised, whatever the subscribers
        // did with it.
        SetUpdateStatus("saved");
    }

    private void ShortcutsScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer)
        {
            return;
        }

        // Delta is divided by the 120-unit line delta: +120 is one notch and scrolls up 24 pixels,
        // while -240 is two notches and scrolls down 48 pixels. The offset is never set below 0.
        var notchCount = e.Delta / (double)Mouse.MouseWheelDeltaForOneLine;
        var target = Math.Max(0, viewer.VerticalOffset - (notchCount * ShortcutsScrollPixelsPerNotch));
        viewer.ScrollToVerticalOffset(target);
        e.Handled = true;
    }

    private void Window_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only acts while the tools page is showing; on other pages the wheel is left to the
        // controls under the pointer.
        if (ToolsPage.Visibility != Visibility.Visible)
        {
            return;
        }

        // Em aba de ferramentas, rolagem deve ser sempre pela barra principal.
        var notchCount = e.Delta / (double)Mouse.MouseWheelDeltaForOneLine;
        // Because this is the window's preview handler, it runs before nested lists, and marking
        // the event handled keeps them from scrolling themselves.
        var target = Math.Max(0, ToolsScrollViewer.VerticalOffset - (notchCount * ToolsScrollPixelsPerNotch));
        ToolsScrollViewer.ScrollToVerticalOffset(target);
        e.Handled = true;
    }

    private async void CheckForUpdatesButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Without a subscriber there is nothing to await, so the status goes straight to "error".
        if (CheckForUpdatesRequested is null)
        {
            SetUpdateStatus("error");
            return;
        }

        try
        {
            SetUpdateStatus("checking");
            var snapshot = new UpdateSettingsSnapshot(
                AutoUpdateOnStartupCheckBox.IsChecked ?? false,
                InstallAlphaReleasesCheckBox.IsChecked ?? false,
                InstallBetaReleasesCheckBox.IsChecked ?? false);
            // With several subscribers, the Task awaited is the one returned by the last
            // subscriber. Success sets no status here, so "checking" remains unless the host calls
            // SetUpdateStatus.
            await CheckForUpdatesRequested(snapshot);
        }
        catch
        {
            // Any exception from the host's check ends up here and is shown only as the "error"
            // status.
            SetUpdateStatus("error");
        }
    }

    private void SaveGeneralSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        var snapshot = new GeneralSettingsSnapshot(
            StartWithWindowsCheckBox.IsChecked ?? false,
            ShowOverlayIconCheckBox.IsChecked ?? false,
            LanguageComboBox.SelectedValue as string ?? "en");

        GeneralSettingsSaved?.Invoke(snapshot);
    }

    private void ToolsSearchTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        RebuildToolRows();
    }

    private void ToolsSearchTextBox_OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (string.Equals(ToolsSearchTextBox.Text, ToolsSearchPlaceholder, StringComparison.Ordinal))
        {
            ToolsSearchTextBox.Text = string.Empty;
        }
    }

    private void ToolsSearchTextBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ToolsSearchTextBox.Text))
        {
            ToolsSearchTextBox.Text = ToolsSearchPlaceholder;
        }
    }

    private void LanguageComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made by SelectLanguageCode, so only user choices switch the language.
        if (_isUpdatingLanguageSelection)
        {
            return;
        }

        var selectedCode = LanguageComboBox.SelectedValue as string;
        if (selectedCode is null)
        {
            return;
        }

        // Switches the app language at once, before any save; the resulting LanguageChanged
        // re-localizes this window. The Try result is not checked.
        AppLocalization.Current.TrySetLanguageByCode(selectedCode);
    }

    private void BindLanguageOptions()
    {
        // Items show DisplayName and are matched by Code, so SelectedValue reads and writes
        // language codes.
        LanguageComboBox.ItemsSource = AppLocalization.Current.SupportedLanguages;
        LanguageComboBox.DisplayMemberPath = nameof(LocalizationLanguageOption.DisplayName);
        LanguageComboBox.SelectedValuePath = nameof(LocalizationLanguageOption.Code);

        SelectLanguageCode(LocalizationService.ToCode(AppLocalization.Current.CurrentLanguage));
    }

    private void SelectLanguageCode(string? code)
    {
        // SelectionChanged fires synchronously during the assignment, so the flag is already set
        // when the handler checks it.
        _isUpdatingLanguageSelection = true;
        LanguageComboBox.SelectedValue = code;
        _isUpdatingLanguageSelection = false;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Static text is applied later, at Loaded priority, so that the visual-tree walk sees the
        // tree after pending layout work.
        Dispatcher.BeginInvoke(new Action(ApplyLocalizedStaticText), DispatcherPriority.Loaded);
        // Both search boxes go back to the new language's placeholder, which also drops any search
        // the user typed.
        SearchTextBox.Text = SearchPlaceholder;
        ToolsSearchTextBox.Text = ToolsSearchPlaceholder;
        // Rows are rebuilt so that slot prompts, tool names and descriptions pick up the new
        // language.
        BuildRows();
        ApplyFilter();
        RebuildToolRows();
        SetUpdateStatus(AppLocalization.Current.Get("status.idle"));
    }

    private void ApplyLocalizedStaticText()
    {
        // Named elements are set straight from their keys; XAML literals without names are handled
        // afterwards by LocalizeSettingsViewText.
        Title = AppLocalization.Current.Get("app.settings.title");
        NavGeneral.Content = AppLocalization.Current.Get("tab.general");
        NavShortcuts.Content = AppLocalization.Current.Get("tab.shortcuts");
        NavTools.Content = AppLocalization.Current.Get("tab.tools");
        NavUpdates.Content = AppLocalization.Current.Get("tab.updates");
        NavLicense.Content = AppLocalization.Current.Get("tab.license");
        LicenseTitleText.Text = AppLocalization.Current.Get("license.title");
        LicenseCurrentPlanLabel.Text = AppLocalization.Current.Get("license.current_plan");
        LicenseKeyLabel.Text = AppLocalization.Current.Get("license.activation_key");
        ActivateLicenseButton.Content = AppLocalization.Current.Get("license.button.activate");
        RemoveLicenseButton.Content = AppLocalization.Current.Get("license.button.remove");
        BuyProButton.Content = AppLocalization.Current.Get("license.button.get_pro");
        RefreshLicensePlanText();

        GeneralTitleText.Text = AppLocalization.Current.Get("tab.general");
        LanguageLabelText.Text = AppLocalization.Current.Get("label.language");
        StartWithWindowsCheckBox.Content = AppLocalization.Current.Get("settings.start_with_windows");
        ShowOverlayIconCheckBox.Content = AppLocalization.Current.Get("settings.show_overlay_icon");
        SaveGeneralSettingsButton.Content = AppLocalization.Current.Get("button.save");
        OpenManualButton.Content = AppLocalization.Current.Get("button.open_manual");

        SaveUpdatesSettingsButton.Content = AppLocalization.Current.Get("button.save");
        CheckForUpdatesButton.Content = AppLocalization.Current.Get("button.check_updates");

        ToolsTitleText.Text = AppLocalization.Current.Get("tab.tools_short");
        ToolsSubtitle1Text.Text = AppLocalization.Current.Get("settings.tools.subtitle1");
        ToolsSubtitle2Text.Text = AppLocalization.Current.Get("settings.tools.subtitle2");
        ToolsWheelToolsText.Text = AppLocalization.Current.Get("settings.tools.wheel_tools");
        ToolsAutosaveInfoText.Text = AppLocalization.Current.Get("settings.tools.autosave_info");
        ToolsResetButton.Content = AppLocalization.Current.Get("button.reset_default");

        LocalizeSettingsViewText();
    }

    private void LocalizeSettingsViewText()
    {
        // Static labels still outside tools localization layer.
        var map = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Keyboard Shortcuts"] = "settings.shortcuts.title",
            ["Customize keyboard shortcuts for Quick Pen."] = "settings.shortcuts.subtitle",
            ["Left shortcut is local (works when Quick Pen is active). Right shortcut is global (works even when Quick Pen is not active)."] = "settings.shortcuts.help.scope",
            ["Reset to default"] = "button.reset_default",
            ["Action"] = "settings.shortcuts.column.action",
            ["Local (app active)"] = "settings.shortcuts.column.local",
            ["Global (always active)"] = "settings.shortcuts.column.global",
            ["Click a shortcut or the edit button and press a key combination to set the shortcut."] = "settings.shortcuts.help.assign",
            ["Press Esc to clear a shortcut while editing."] = "settings.shortcuts.help.esc",
            ["Global shortcuts must contain Ctrl, Alt, Shift, or Win."] = "shortcut.error.global_modifier_required",
            ["Updates"] = "tab.updates",
            ["Current version"] = "settings.updates.current_version",
            ["Release date"] = "settings.updates.release_date",
            ["Auto Update on Startup"] = "settings.updates.auto_start",
            ["Install Alpha Releases"] = "settings.updates.install_alpha",
            ["Install Beta Releases"] = "settings.updates.install_beta",
            ["Tools"] = "tab.tools_short",
            ["Customize which tools appear in the radial wheel and how they are ordered."] = "settings.tools.subtitle1",
            ["Use the arrow buttons to reorder tools and subtools. Toggle visibility to show or hide items."] = "settings.tools.subtitle2",
            ["Wheel tools"] = "settings.tools.wheel_tools",
            ["Enabled"] = "settings.tools.enabled",
            ["Visible"] = "settings.tools.visible",
            ["Changes are applied immediately and saved automatically."] = "settings.tools.autosave_info",
            ["Expand tool"] = "settings.tools.expand",
            ["Collapse tool"] = "settings.tools.collapse"
        };

        LocalizeElementTree(this, map);
    }

    /// <summary>
    /// Depth-first walk over the whole visual tree. For each element, at most one of TextBlock
    /// text, Button string content or CheckBox string content is replaced, in that order. A string
    /// tooltip is checked separately on any FrameworkElement, and the walk always goes on into the
    /// children.
    /// </summary>
    private static void LocalizeElementTree(DependencyObject root, IReadOnlyDictionary<string, string> map)
    {
        var children = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < children; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);

            if (child is TextBlock textBlock && map.TryGetValue(textBlock.Text, out var localizedTextKey))
            {
                textBlock.Text = AppLocalization.Current.Get(localizedTextKey);
            }
            else if (child is Button button &&
                     button.Content is string buttonText &&
                     map.TryGetValue(buttonText, out var localizedButtonKey))
            {
                button.Content = AppLocalization.Current.Get(localizedButtonKey);
            }
            else if (child is CheckBox checkBox &&
                     checkBox.Content is string checkBoxText &&
                     map.TryGetValue(checkBoxText, out var localizedCheckBoxKey))
            {
                checkBox.Content = AppLocalization.Current.Get(localizedCheckBoxKey);
            }

            if (child is FrameworkElement frameworkElement &&
                frameworkElement.ToolTip is string tooltip &&
                map.TryGetValue(tooltip, out var localizedTooltipKey))
            {
                frameworkElement.ToolTip = AppLocalization.Current.Get(localizedTooltipKey);
            }

            LocalizeElementTree(child, map);
        }
    }

    private void ToolsResetButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The layout is not changed here; the window shows a new layout only when SetToolLayout is
        // called.
        ToolLayoutResetRequested?.Invoke();
    }

    private void RebuildToolRows()
    {
        // Rebuilds the tool rows from _toolLayout in Order order, applying the search and the
        // remembered expand state.
        _toolRows.Clear();
        var search = ToolsSearchTextBox.Text?.Trim();
        // Empty text or the placeholder means no search; here the placeholder test ignores case.
        var hasSearch = !string.IsNullOrWhiteSpace(search) &&
                        !string.Equals(search, ToolsSearchPlaceholder, StringComparison.OrdinalIgnoreCase);

        foreach (var tool in _toolLayout.Tools.OrderBy(item => item.Order))
        {
            var localizedToolName = ResolveLocalizedLayoutName(tool.Id, tool.Name);
            var localizedToolDescription = ResolveLocalizedLayoutDescription(tool.Id, tool.Description, localizedToolName);
            // A tool matches on its localized name or description, ignoring case.
            var parentMatch = !hasSearch ||
                               localizedToolName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                               localizedToolDescription.Contains(search, StringComparison.OrdinalIgnoreCase);

            // When the tool itself matches, all of its subtools stay. Otherwise only subtools
            // whose localized name contains the search remain; a search that hits only one subtool
            // name shows its tool with just that subtool.
            var subtools = tool.Subtools
                .OrderBy(item => item.Order)
                .Select(subtool =>
                {
                    var submenuLayoutId = ResolveSubmenuLayoutId(tool.Id, subtool.Id);
                    var localizedSubtoolName = ResolveLocalizedLayoutName(submenuLayoutId, subtool.Name);
                    return new SubtoolLayoutItemVm
                    {
                        ParentId = tool.Id,
                        Id = subtool.Id,
                        Name = localizedSubtoolName,
                        IsVisible = subtool.IsVisible,
                        Icon = _imageLoader.Load(subtool.IconAssetPath),
                        Opacity = subtool.IsVisible ? 1 : 0.6
                    };
                })
                .Where(item => !hasSearch || parentMatch || item.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A tool is dropped only when searching and neither it nor any of its subtools
            // matched.
            if (hasSearch && !parentMatch && subtools.Count == 0)
            {
                continue;
            }

            // During a search every shown tool is expanded, whatever the user set, so matching
            // subtools are visible.
            var expanded = hasSearch || _expandedToolIds.Contains(tool.Id);
            _toolRows.Add(new ToolLayoutItemVm
            {
                Id = tool.Id,
                Name = localizedToolName,
                Description = localizedToolDescription,
                IsVisible = tool.IsVisible,
                Icon = _imageLoader.Load(tool.IconAssetPath),
                HasSubtools = subtools.Count > 0,
                Chevron = subtools.Count == 0 ? string.Empty : expanded ? "⌄" : "›",
                Opacity = tool.IsVisible ? 1 : 0.6,
                IsExpanded = expanded || subtools.Count == 0,
                VisibleSubtools = expanded || subtools.Count == 0
                    ? subtools
                    : Array.Empty<SubtoolLayoutItemVm>()
            });
        }

        // Clearing first and then assigning a new copy makes the list regenerate every item from
        // the new view models.
        ToolParentsList.ItemsSource = null;
        ToolParentsList.ItemsSource = _toolRows.ToList();
    }

    private static string ResolveSubmenuLayoutId(string parentLayoutId, string subtoolId)
    {
        // A subtool's localization key is the catalog's submenu id when both the parent's sector
        // and the subtool's submenu are found; otherwise the subtool id itself is used.
        if (LayoutVisibilityCatalog.TryGetMainSector(parentLayoutId, out var parentSector) &&
            LayoutVisibilityCatalog.TryGetSubmenuId(parentSector, subtoolId, out var submenuId))
        {
            return submenuId;
        }

        return subtoolId;
    }

    private static string ResolveLocalizedLayoutName(string layoutId, string fallback)
    {
        var localized = AppLocalization.Current.Get(layoutId);
        // A result starting with "[missing:" means no translation exists, and the layout's own
        // name is shown instead.
        return localized.StartsWith("[missing:", StringComparison.Ordinal) ? fallback : localized;
    }

    private static string ResolveLocalizedLayoutDescription(string layoutId, string fallback, string localizedName)
    {
        // Looks up "<id>.desc" first. Without a translation it uses the layout's description, and
        // if that is blank, the default description template filled with the localized name.
        var localized = AppLocalization.Current.Get($"{layoutId}.desc");
        if (!localized.StartsWith("[missing:", StringComparison.Ordinal))
        {
            return localized;
        }

        return string.IsNullOrWhiteSpace(fallback)
            ? AppLocalization.Current.Format("settings.tools.description.default", localizedName)
            : fallback;
    }

    private void ParentVisibilityToggle_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { DataContext: ToolLayoutItemVm vm })
        {
            var tool = _toolLayout.Tools.FirstOrDefault(item => string.Equals(item.Id, vm.Id, StringComparison.OrdinalIgnoreCase));
            if (tool is not null)
            {
                // The new value comes from the toggle; an unchecked or indeterminate toggle hides
                // the tool.
                tool.IsVisible = sender is ToggleButton toggle && toggle.IsChecked == true;
                PublishToolLayout();
            }
        }
    }

    private void SubtoolVisibilityToggle_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { DataContext: SubtoolLayoutItemVm vm })
        {
            var tool = _toolLayout.Tools.FirstOrDefault(item => string.Equals(item.Id, vm.ParentId, StringComparison.OrdinalIgnoreCase));
            var subtool = tool?.Subtools.FirstOrDefault(item => string.Equals(item.Id, vm.Id, StringComparison.OrdinalIgnoreCase));
            if (subtool is not null)
            {
                // The subtool is found through its parent id, so a missing parent or subtool
                // changes nothing.
                subtool.IsVisible = sender is ToggleButton toggle && toggle.IsChecked == true;
                PublishToolLayout();
            }
        }
    }

    private void ParentExpandButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The view model comes from the sender's DataContext, or from the nearest ancestor that
        // has one.
        var vm = (sender as FrameworkElement)?.DataContext as ToolLayoutItemVm
                 ?? FindParentDataContext<ToolLayoutItemVm>(sender as FrameworkElement);
        if (vm is null)
        {
            return;
        }

        // Only the remembered set changes here; during a search, tools stay expanded regardless
        // (see RebuildToolRows), so the change shows once the search is cleared.
        if (sender is ToggleButton toggle && toggle.IsChecked == true)
        {
            _expandedToolIds.Add(vm.Id);
        }
        else
        {
            _expandedToolIds.Remove(vm.Id);
        }

        RebuildToolRows();
    }

    private void MoveParentUpButton_OnClick(object sender, RoutedEventArgs e)
    {
        MoveParentByOffset(sender, -1);
    }

    private void MoveParentDownButton_OnClick(object sender, RoutedEventArgs e)
    {
        MoveParentByOffset(sender, 1);
    }

    private void MoveParentByOffset(object sender, int offset)
    {
        var vm = (sender as FrameworkElement)?.DataContext as ToolLayoutItemVm
                 ?? FindParentDataContext<ToolLayoutItemVm>(sender as FrameworkElement);
        if (vm is null)
        {
            return;
        }

        // Works on the full layout sorted by Order, not on the filtered view, so during a search
        // one step can pass tools that are hidden by the filter.
        var ordered = _toolLayout.Tools.OrderBy(item => item.Order).ToList();
        var fromIndex = ordered.FindIndex(item => string.Equals(item.Id, vm.Id, StringComparison.OrdinalIgnoreCase));
        var toIndex = fromIndex + offset;
        // An unknown id, moving the first tool up or moving the last tool down is ignored.
        if (fromIndex < 0 || toIndex < 0 || toIndex >= ordered.Count)
        {
            return;
        }

        var item = ordered[fromIndex];
        ordered.RemoveAt(fromIndex);
        ordered.Insert(toIndex, item);
        // Order is renumbered 0..n-1 after the move. For A, B, C, moving C up gives from 2, to 1,
        // so the list becomes A, C, B with orders 0, 1, 2.
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Order = i;
        }

        _toolLayout.Tools = ordered;
        PublishToolLayout();
    }

    private void MoveSubtoolUpButton_OnClick(object sender, RoutedEventArgs e)
    {
        MoveSubtoolByOffset(sender, -1);
    }

    private void MoveSubtoolDownButton_OnClick(object sender, RoutedEventArgs e)
    {
        MoveSubtoolByOffset(sender, 1);
    }

    private void MoveSubtoolByOffset(object sender, int offset)
    {
        var vm = (sender as FrameworkElement)?.DataContext as SubtoolLayoutItemVm
                 ?? FindParentDataContext<SubtoolLayoutItemVm>(sender as FrameworkElement);
        if (vm is null)
        {
            return;
        }

        var tool = _toolLayout.Tools.FirstOrDefault(item => string.Equals(item.Id, vm.ParentId, StringComparison.OrdinalIgnoreCase));
        if (tool is null)
        {
            return;
        }

        // Same move as for tools, but within one parent's subtools, renumbered from 0.
        var ordered = tool.Subtools.OrderBy(item => item.Order).ToList();
        var fromIndex = ordered.FindIndex(item => string.Equals(item.Id, vm.Id, StringComparison.OrdinalIgnoreCase));
        var toIndex = fromIndex + offset;
        if (fromIndex < 0 || toIndex < 0 || toIndex >= ordered.Count)
        {
            return;
        }

        var item = ordered[fromIndex];
        ordered.RemoveAt(fromIndex);
        ordered.Insert(toIndex, item);
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Order = i;
        }

        tool.Subtools = ordered;
        PublishToolLayout();
    }

    private void ToolParentHandle_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ToolLayoutItemVm vm })
        {
            // Records a drag candidate and clears the pending subtool, so only one kind of item
            // can start dragging.
            _pendingParentDrag = vm;
            _pendingSubtoolDrag = null;
            _dragStartPoint = e.GetPosition(this);
        }
    }

    private void ToolParentHandle_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_pendingParentDrag is null ||
            _dragStartPoint is null ||
            e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var currentPoint = e.GetPosition(this);
        // The drag starts only once the pointer has moved at least the system drag distance on
        // either axis; moves smaller on both axes are ignored.
        if (Math.Abs(currentPoint.X - _dragStartPoint.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(currentPoint.Y - _dragStartPoint.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _draggingParent = _pendingParentDrag;
        _pendingParentDrag = null;
        _dragStartPoint = null;
        if (sender is not FrameworkElement source)
        {
            return;
        }

        // DoDragDrop blocks until the drop ends, so ToolParentsList_OnDrop runs while
        // _draggingParent is still set. The drop handlers read the field, not this payload, and
        // the field is cleared after the call returns.
        var data = new DataObject("QuickPenToolParent", _draggingParent.Id);
        DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
        _draggingParent = null;
    }

    private void ToolParentsList_OnDragOver(object sender, DragEventArgs e)
    {
        // Every drag over the list is shown as a move; the Drop handler decides what actually
        // happens.
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void ToolParentsList_OnDrop(object sender, DragEventArgs e)
    {
        if (_draggingParent is null || e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // The target tool is the nearest ancestor of the drop point that carries a tool view
        // model; dropping a tool on itself does nothing.
        var target = FindParentDataContext<ToolLayoutItemVm>(source);
        if (target is null || string.Equals(target.Id, _draggingParent.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var ordered = _toolLayout.Tools.OrderBy(item => item.Order).ToList();
        var fromIndex = ordered.FindIndex(item => string.Equals(item.Id, _draggingParent.Id, StringComparison.OrdinalIgnoreCase));
        var toIndex = ordered.FindIndex(item => string.Equals(item.Id, target.Id, StringComparison.OrdinalIgnoreCase));
        if (fromIndex < 0 || toIndex < 0)
        {
            return;
        }

        // The tool is removed and then inserted at the target's old index, so it lands after a
        // target below it and before a target above it. For A, B, C, D, dropping A on C gives B,
        // C, A, D, and dropping D on B gives A, D, B, C.
        var movingItem = ordered[fromIndex];
        ordered.RemoveAt(fromIndex);
        ordered.Insert(toIndex, movingItem);
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Order = i;
        }

        _toolLayout.Tools = ordered;
        _draggingParent = null;
        PublishToolLayout();
    }

    private void SubtoolHandle_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SubtoolLayoutItemVm vm })
        {
            // Same pending-drag setup as for tools, clearing any pending tool drag.
            _pendingSubtoolDrag = vm;
            _pendingParentDrag = null;
            _dragStartPoint = e.GetPosition(this);
        }
    }

    private void SubtoolHandle_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_pendingSubtoolDrag is null ||
            _dragStartPoint is null ||
            e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var currentPoint = e.GetPosition(this);
        if (Math.Abs(currentPoint.X - _dragStartPoint.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(currentPoint.Y - _dragStartPoint.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _draggingSubtool = _pendingSubtoolDrag;
        _pendingSubtoolDrag = null;
        _dragStartPoint = null;
        if (sender is not FrameworkElement source)
        {
            return;
        }

        // As with tools, DoDragDrop blocks, and SubtoolRow_OnDrop reads _draggingSubtool while it
        // is still set.
        var data = new DataObject("QuickPenSubtool", _draggingSubtool.Id);
        DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
        _draggingSubtool = null;
    }

    private void SubtoolRow_OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void SubtoolRow_OnDrop(object sender, DragEventArgs e)
    {
        if (_draggingSubtool is null || e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        var target = FindParentDataContext<SubtoolLayoutItemVm>(source);
        // A subtool can only be dropped among its own parent's subtools; drops onto another tool's
        // subtools are ignored.
        if (target is null || !string.Equals(target.ParentId, _draggingSubtool.ParentId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var parentTool = _toolLayout.Tools.FirstOrDefault(item => string.Equals(item.Id, target.ParentId, StringComparison.OrdinalIgnoreCase));
        if (parentTool is null)
        {
            return;
        }

        var ordered = parentTool.Subtools.OrderBy(item => item.Order).ToList();
        var fromIndex = ordered.FindIndex(item => string.Equals(item.Id, _draggingSubtool.Id, StringComparison.OrdinalIgnoreCase));
        var toIndex = ordered.FindIndex(item => string.Equals(item.Id, target.Id, StringComparison.OrdinalIgnoreCase));
        if (fromIndex < 0 || toIndex < 0)
        {
            return;
        }

        // Uses the same remove, insert and renumber steps as the tool drop, applied to the
        // parent's subtools.
        var movingItem = ordered[fromIndex];
        ordered.RemoveAt(fromIndex);
        ordered.Insert(toIndex, movingItem);
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Order = i;
        }

        parentTool.Subtools = ordered;
        _draggingSubtool = null;
        PublishToolLayout();
    }

    private static T? FindParentDataContext<T>(DependencyObject? current) where T : class
    {
        // Starts at the given element itself and walks up visual parents, returning the first
        // FrameworkElement whose DataContext is a T; a null start or no match gives null.
        while (current is not null)
        {
            if (current is FrameworkElement element && element.DataContext is T value)
            {
                return value;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private void PublishToolLayout()
    {
        // The host is notified before the view rebuilds, and it always receives the same
        // _toolLayout instance.
        ToolLayoutChanged?.Invoke(_toolLayout);
        RebuildToolRows();
    }

    private sealed class ShortcutCaptureTarget
    {
        /// <summary>
        /// A new instance is created for each capture, and it does not change afterwards.
        /// </summary>
        public ShortcutCaptureTarget(string rowActionId, bool isGlobal)
        {
            RowActionId = rowActionId;
            IsGlobal = isGlobal;
        }

        public string RowActionId { get; }

        public bool IsGlobal { get; }
    }

    private sealed class ShortcutGroupVm
    {
        /// <summary>
        /// One group header with its rows, built by ApplyFilter.
        /// </summary>
        public ShortcutGroupVm(string group, IReadOnlyList<ShortcutRowVm> rows)
        {
            Group = group;
            Rows = rows;
        }

        public string Group { get; }

        public IReadOnlyList<ShortcutRowVm> Rows { get; }
    }

    private sealed class ShortcutRowVm
    {
        /// <summary>
        /// Plain properties without change notification; a shortcut row changes on screen only when
        /// BuildRows and ApplyFilter create new rows.
        /// </summary>
        public string ActionId { get; set; } = string.Empty;

        public string Group { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public ImageSource? Icon { get; set; }

        public string LocalDisplay { get; set; } = string.Empty;

        public string GlobalDisplay { get; set; } = string.Empty;

        public Brush LocalBorder { get; set; } = Brushes.Gray;

        public Brush GlobalBorder { get; set; } = Brushes.Gray;

        public string SearchBlob { get; set; } = string.Empty;

        public string ErrorMessage { get; set; } = string.Empty;

        public Visibility ErrorVisible { get; set; } = Visibility.Collapsed;
    }

    private sealed class ToolLayoutItemVm
    {
        /// <summary>
        /// Rebuilt from scratch by RebuildToolRows; IsExpanded is also true for tools that have no
        /// subtools.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Chevron { get; set; } = string.Empty;

        public double Opacity { get; set; } = 1;

        public bool IsVisible { get; set; }

        public bool HasSubtools { get; set; }

        public bool IsExpanded { get; set; }

        public ImageSource? Icon { get; set; }

        public IReadOnlyList<SubtoolLayoutItemVm> VisibleSubtools { get; set; } = Array.Empty<SubtoolLayoutItemVm>();
    }

    private sealed class SubtoolLayoutItemVm
    {
        /// <summary>
        /// ParentId lets the toggle, move and drop handlers find the subtool within its parent in
        /// _toolLayout.
        /// </summary>
        public string ParentId { get; set; } = string.Empty;

        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public bool IsVisible { get; set; }

        public double Opacity { get; set; } = 1;

        public ImageSource? Icon { get; set; }
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Win32 call used only by PollCaptureSpecialKeys to read the Print Screen state.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);
    }

    private enum SettingsTab
    {
        /// <summary>
        /// Values are only compared in SelectSettingsTab; their order has no effect.
        /// </summary>
        Shortcuts,
        Tools,
        Updates,
        General,
        License
    }
}
