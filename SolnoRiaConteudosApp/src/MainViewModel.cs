/*
 * Acts as the WPF view model for a desktop client that signs into a WebDAV server, lists the
 * category and program folders under CONTEUDOS, and downloads the chosen ones into a local folder.
 * Settings are loaded once into a shared AppSettings object, and the property change hooks write
 * edits back through Persist. The _loading flag suppresses those writes during bulk updates.
 * Logging in checks the credentials, saves them and then loads the categories, and each category
 * can list its programs later, on demand. A 30-second dispatcher timer checks the schedule and
 * starts RunSyncAsync, which turns SyncEngine progress into status properties and sets a 30-minute
 * retry delay after failures.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoRia.Conteudos.Core;
using Microsoft.Win32;

namespace SolnoRia.Conteudos.App;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Loaded at construction and changed in place, then saved as a whole after each change. This
    /// one instance holds the server, credentials, selection and schedule for every method here.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Ticks every 30 seconds on the UI thread, so schedule checks and automatic syncs can set
    /// bound properties directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Set only while a sync runs, so CancelSync does nothing when no sync is running.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// While true, SaveCategories and Persist return without saving, so copying values in from
    /// settings or rebuilding the category list never writes half-built state back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Earliest local time the timer may start another automatic sync; MinValue means no delay is
    /// pending.
    /// </summary>
    private DateTime _retryAt = DateTime.MinValue;

    /// <summary>
    /// Raised with a title and a message after automatic syncs and after failed runs.
    /// </summary>
    public event Action<string, string>? Notify;

    // ---------------- Login ----------------
    [ObservableProperty] private bool isLoggedIn;
    [ObservableProperty] private string loginServer = "https://nuvem.example";
    [ObservableProperty] private string loginUser = "";
    [ObservableProperty] private string loginError = "";
    [ObservableProperty] private bool isBusyLogin;
    /// <summary>
    /// True only when the option is on and a login is active.
    /// </summary>
    public bool KeepsInBackground => KeepInBackground && IsLoggedIn;
    public Visibility LoginVisibility => IsLoggedIn ? Visibility.Collapsed : Visibility.Visible;

    // ---------------- Conteudos ----------------
    public ObservableCollection<CategoryItem> Categories { get; } = new();
    [ObservableProperty] private string categoriesStatus = "";
    [ObservableProperty] private bool isLoadingCategories;
    [ObservableProperty] private bool isCalculating;

    // ---------------- Download ----------------
    [ObservableProperty] private bool isSyncing;
    [ObservableProperty] private string statusText = "Pronto para baixar.";
    [ObservableProperty] private double progressPercent;
    [ObservableProperty] private string currentFile = "";
    [ObservableProperty] private string detailText = "";
    public ObservableCollection<string> Log { get; } = new();

    // ---------------- Configuracoes ----------------
    [ObservableProperty] private string destinationFolder = "";
    [ObservableProperty] private bool scheduleEnabled = true;
    [ObservableProperty] private string scheduleTime = "06:30";
    [ObservableProperty] private bool startWithWindows = true;
    [ObservableProperty] private bool keepInBackground = true;
    [ObservableProperty] private bool deleteRemoved;
    [ObservableProperty] private bool flatFolder = true;
    [ObservableProperty] private int parallel = 2;
    [ObservableProperty] private string scheduleError = "";
    [ObservableProperty] private string footerText = "";

    public MainViewModel()
    {
        // Each property setter below fires its On...Changed hook, which would call Persist and
        // save while settings are still being copied in; the flag blocks that.
        _loading = true;

        LoginServer = _settings.Server;
        LoginUser = _settings.User;
        DestinationFolder = _settings.DestinationFolder;
        ScheduleEnabled = _settings.ScheduleEnabled;
        ScheduleTime = _settings.ScheduleTime;
        StartWithWindows = _settings.StartWithWindows;
        KeepInBackground = _settings.KeepInBackground;
        DeleteRemoved = _settings.DeleteRemoved;
        FlatFolder = _settings.FlatFolder;
        Parallel = _settings.Parallel;
        IsLoggedIn = _settings.HasLogin;

        _loading = false;
        // Called after _loading is cleared and after IsLoggedIn is set, because the footer is left
        // empty while logged out.
        RefreshFooter();
        // Every tick refreshes the footer and may start an automatic sync; StartAsync also runs
        // the same check once straight away.
        _timer.Tick += async (_, _) => await OnTimerAsync();
        _timer.Start();
    }

    public bool CanLogin => !IsBusyLogin;

    /// <summary>
    /// The password arrives as the command parameter, not from a bound property. Input errors set
    /// LoginError and return before any network call.
    /// </summary>
    [RelayCommand]
    private async Task LoginAsync(string password)
    {
        LoginError = "";
        var server = LoginServer.Trim();
        var user = LoginUser.Trim();
        if (user.Length == 0 || string.IsNullOrEmpty(password))
        { LoginError = "Digite o usuário e a senha que você recebeu."; return; }
        // Only absolute http or https addresses pass, so an address typed without a scheme is
        // rejected.
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        { LoginError = "Endereço do servidor inválido (ex.: https://nuvem.example)."; return; }

        IsBusyLogin = true;
        try
        {
            // A short-lived client used only to check the credentials. Settings change only when
            // CheckLoginAsync returns null.
            using var client = new WebDavClient(uri, user, password);
            var error = await client.CheckLoginAsync();
            if (error is not null) { LoginError = error; return; }
            _settings.Server = server;
            _settings.User = user;
            _settings.Password = password;
            _settings.Save();
            // AccountText is computed from the saved user, so its change must be raised after
            // _settings.User is updated.
            OnPropertyChanged(nameof(AccountText));
            IsLoggedIn = true;
            // Categories load before the finally clears IsBusyLogin, so login stays disabled
            // during the first listing too.
            await LoadCategoriesAsync();
        }
        finally { IsBusyLogin = false; }
    }

    public string AccountText => "Conectado como " + _settings.User;

    [RelayCommand]
    private void Logout()
    {
        // Cancels any running sync first; the sync's own finally resets IsSyncing as it unwinds.
        CancelSync();
        // Only the stored protected password is cleared; server and user stay, so the login form
        // is prefilled next time.
        _settings.PasswordProtected = "";
        _settings.Save();
        Categories.Clear();
        IsLoggedIn = false;
    }

    public async Task StartAsync()
    {
        // Categories must already be built before the expansion below, which looks one up by
        // exact, case-sensitive name.
        if (IsLoggedIn) await LoadCategoriesAsync();
        // Se a env var SOLNORIA_CONTEUDOS_EXPAND estiver setada,
        // expande a categoria com esse nome ao carregar.
        var expand = Environment.GetEnvironmentVariable("SOLNORIA_CONTEUDOS_EXPAND");
        if (!string.IsNullOrEmpty(expand))
        {
            Categories.FirstOrDefault(c => c.Name == expand)?.IsExpanded = true;
        }
        // Checks the schedule once right away instead of waiting up to 30 seconds for the first
        // tick.
        await OnTimerAsync();
    }

    // ----------------------------------------------------------------
    private WebDavClient NewClient() => new(new Uri(_settings.Server), _settings.User, _settings.Password);

    [RelayCommand]
    private async Task LoadCategoriesAsync()
    {
        // With no stored login there is nothing to query, and the list keeps its current content.
        if (!_settings.HasLogin) return;
        IsLoadingCategories = true;
        CategoriesStatus = "Consultando o servidor…";
        try
        {
            using var client = NewClient();
            // Only folders directly under CONTEUDOS become categories, sorted in the current
            // culture while ignoring case.
            var entries = await client.ListAsync("CONTEUDOS");
            var names = entries.Where(e => e.IsDirectory).Select(e => e.Name)
                               .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Each CategoryItem gets SaveCategories as its change callback, so saving is blocked
            // while items are created.
            _loading = true;
            Categories.Clear();
            foreach (var name in names)
            {
                var selected = _settings.Categories.Contains(name, StringComparer.OrdinalIgnoreCase);
                var hasPartial = _settings.PartialPrograms.TryGetValue(name, out var prev) && prev.Count > 0;
                // The selection has three states: true if the category is stored as fully
                // selected, null if it has a non-empty stored program list, false otherwise. A
                // category found in both stores shows as fully selected.
                Categories.Add(new CategoryItem(name, selected ? true : (hasPartial ? null : false),
                    hasPartial ? prev!.Count : 0, _ => SaveCategories(), LoadProgramsAsync));
            }
            _loading = false;
            // CanCalculate and SelectedSummary are computed from Categories, which raises no
            // change for them.
            OnPropertyChanged(nameof(CanCalculate));
            OnPropertyChanged(nameof(SelectedSummary));
            CategoriesStatus = names.Count == 0
                ? "Seu plano ainda não tem conteúdos liberados. Fale com a Mídia Server."
                : $"{names.Count} categorias no seu plano. Marque a categoria inteira ou abra para escolher programa por programa.";
        }
        catch (WebDavException ex)
        {
            CategoriesStatus = "Não foi possível consultar o servidor: " + ex.Message;
        }
        finally { _loading = false; IsLoadingCategories = false; }
    }

    private void SaveCategories()
    {
        // Rebuilds the whole stored selection from the current items on every change, except
        // during bulk updates.
        if (_loading) return;
        _settings.Categories = Categories.Where(c => c.Selection == true).Select(c => c.Name).ToList();
        foreach (var category in Categories)
        {
            if (category.Selection is null)
            {
                // A partial selection's program list is replaced only after its programs were
                // loaded; otherwise the stored list is kept, because the item does not yet know
                // its programs.
                if (category.ProgramsLoaded) _settings.PartialPrograms[category.Name] = category.SelectedProgramNames.ToList();
            }
            else
            {
                // Becoming fully selected or cleared drops the program list, so each category is
                // stored in only one form.
                _settings.PartialPrograms.Remove(category.Name);
            }
        }
        _settings.Save();
        RefreshFooter();
        OnPropertyChanged(nameof(SelectedSummary));
    }

    /// <summary>
    /// Passed to each CategoryItem and called when its programs are needed. A server error is shown
    /// in the item's LoadingText and is not rethrown.
    /// </summary>
    private async Task LoadProgramsAsync(CategoryItem category)
    {
        category.LoadingText = "carregando…";
        try
        {
            using var client = NewClient();
            var programs = (await client.ListAsync("CONTEUDOS/" + category.Name))
                .Where(e => e.IsDirectory).Select(e => e.Name)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Stored program names are matched ignoring case, so a program whose letter case
            // changed on the server stays selected.
            var selected = _settings.PartialPrograms.TryGetValue(category.Name, out var prev)
                ? prev.ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            category.SetPrograms(programs, selected);
            // Clears the loading hint once at least one program exists.
            category.LoadingText = programs.Count == 0 ? "sem programas" : "";
        }
        catch (WebDavException ex) { category.LoadingText = "erro: " + ex.Message; }
    }

    /// <summary>
    /// Example: two full and one partial give "2 categoria(s) inteira(s) + 1 com programas
    /// escolhidos"; partial-only selections omit the first part and the " + ".
    /// </summary>
    public string SelectedSummary
    {
        get
        {
            var full = Categories.Count(c => c.Selection == true);
            var partial = Categories.Count(c => c.Selection is null);
            if (full == 0 && partial == 0) return "Nada marcado";
            return (full > 0 ? $"{full} categoria(s) inteira(s)" : "")
                   + (full > 0 && partial > 0 ? " + " : "")
                   + (partial > 0 ? $"{partial} com programas escolhidos" : "");
        }
    }

    /// <summary>
    /// Saving is blocked while every item changes, so the selection is written once at the end. No
    /// item stays null, so every stored program list is dropped.
    /// </summary>
    [RelayCommand] private void SelectAll() { _loading = true; foreach (var c in Categories) c.Selection = true; _loading = false; SaveCategories(); }
    [RelayCommand] private void SelectNone() { _loading = true; foreach (var c in Categories) c.Selection = false; _loading = false; SaveCategories(); }

    [RelayCommand]
    private async Task CalculateSizesAsync()
    {
        // Sizes every category, not only the marked ones, so each gets its own info line. Only
        // fully selected ones add to the total; partial selections are not counted.
        IsCalculating = true;
        try
        {
            using var client = NewClient();
            long totalSelected = 0;
            foreach (var category in Categories.ToList())
            {
                category.Info = "calculando…";
                // A WebDavException here stops the loop, and later categories keep their previous
                // info text.
                var files = await client.ListFilesRecursiveAsync("CONTEUDOS/" + category.Name);
                var bytes = files.Sum(f => f.Size);
                category.Info = $"{files.Count} arquivos · {FormatSize(bytes)}";
                if (category.Selection == true) totalSelected += bytes;
            }
            CategoriesStatus = "As categorias marcadas ocupam " + FormatSize(totalSelected) + ".";
        }
        catch (WebDavException ex) { CategoriesStatus = "Não foi possível calcular: " + ex.Message; }
        finally { IsCalculating = false; }
    }

    // ---------------- Download ----------------
    private void AddLog(string text)
    {
        // Newest entries go on top, and the list is trimmed to the 200 most recent.
        Log.Insert(0, $"{DateTime.Now:HH:mm:ss}  {text}");
        while (Log.Count > 200) Log.RemoveAt(Log.Count - 1);
    }

    public bool CanSync => !IsSyncing;

    [RelayCommand]
    private async Task SyncNowAsync() => await RunSyncAsync(automatic: false);

    [RelayCommand]
    private void CancelSync() => _cts?.Cancel();

    private async Task RunSyncAsync(bool automatic)
    {
        // Prevents the timer and the button from starting overlapping runs. These returns come
        // before IsSyncing is set, so nothing needs resetting.
        if (IsSyncing || !_settings.HasLogin) return;
        if (string.IsNullOrWhiteSpace(_settings.DestinationFolder))
        {
            StatusText = "Escolha primeiro a pasta onde os conteúdos serão guardados (aba Configurações).";
            return;
        }
        if (!_settings.HasSelection)
        {
            StatusText = "Marque pelo menos uma categoria ou programa (aba Conteúdos).";
            return;
        }

        IsSyncing = true;
        ProgressPercent = 0;
        CurrentFile = "";
        DetailText = "";
        StatusText = automatic ? "Download automático iniciado…" : "Iniciando…";
        AddLog(automatic ? "Download automático iniciado." : "Download iniciado.");
        // A fresh source for each run, so CancelSync only affects the current run.
        _cts = new CancellationTokenSource();

        try
        {
            using var client = NewClient();
            var engine = new SyncEngine(client, AppSettings.IndexPath);
            // Created on the UI thread, Progress<T> posts its callback back to that thread, so
            // bound properties can be set directly.
            var progress = new Progress<SyncProgress>(p =>
            {
                StatusText = p.Phase;
                CurrentFile = p.CurrentFile ?? "";
                // Percent comes from bytes and is capped at 100, e.g. 150 MB done of 600 MB gives
                // 25. With no byte total, phases starting with "Tudo" or "Conclu" show 100 and the
                // others 0.
                ProgressPercent = p.TotalBytes > 0 ? Math.Min(100, p.DoneBytes * 100.0 / p.TotalBytes)
                    : (p.Phase.StartsWith("Tudo") || p.Phase.StartsWith("Conclu") ? 100 : 0);
                DetailText = p.TotalFiles > 0
                    ? $"{p.DoneFiles} de {p.TotalFiles} arquivos · {FormatSize(p.DoneBytes)} de {FormatSize(p.TotalBytes)}"
                      + (p.BytesPerSecond > 0 ? " · " + FormatSize((long)p.BytesPerSecond) + "/s" : "")
                    : "";
            });

            // Built from saved settings. Categories is copied with ToList, so selection edits made
            // during the run do not change the list the engine holds.
            var options = new SyncOptions
            {
                DestinationRoot = _settings.DestinationFolder,
                Categories = _settings.Categories.ToList(),
                ProgramFolders = _settings.ProgramFolders(),
                DeleteRemoved = _settings.DeleteRemoved,
                Flat = _settings.FlatFolder,
                FlatFolderName = AppSettings.FlatFolderName,
                Parallel = _settings.Parallel
            };
            var result = await engine.RunAsync(options, progress, _cts.Token);
            // At most the first 20 failures are logged.
            foreach (var failure in result.Failures.Take(20))
                AddLog("Falha: " + failure.File + " — " + failure.Message);

            // Returns before LastSyncUtc, the summary and the retry time are touched, so those
            // keep their previous values.
            if (result.Cancelled)
            {
                StatusText = "Download cancelado. O que já foi baixado foi mantido.";
                AddLog("Download cancelado.");
                return;
            }

            // Example: 3 new files of 2 MB and 1 failure read "3 arquivo(s) novo(s) (2.0 MB), 1
            // com falha".
            var summary = result.Downloaded == 0 && result.Failures.Count == 0
                ? "Tudo em dia: nenhum arquivo novo."
                : $"{result.Downloaded} arquivo(s) novo(s) ({FormatSize(result.Bytes)})"
                  + (result.Deleted > 0 ? $", {result.Deleted} removido(s)" : "")
                  + (result.Failures.Count > 0 ? $", {result.Failures.Count} com falha" : "");
            StatusText = (result.Ok ? "Concluído. " : "Concluído com falhas. ") + summary;
            AddLog(summary);

            // Only a run with no failures records LastSyncUtc and clears the retry delay. A manual
            // run notifies only if something was downloaded; an automatic run always notifies.
            if (result.Failures.Count == 0)
            {
                _settings.LastSyncUtc = DateTime.UtcNow;
                _settings.LastSyncSummary = summary;
                _settings.Save();
                _retryAt = DateTime.MinValue;
                if (automatic || result.Downloaded > 0)
                    Notify?.Invoke("Mídia Server Conteúdos", summary);
            }
            else
            {
                // falhou algum arquivo: tenta de novo em 30 min
                _retryAt = DateTime.Now.AddMinutes(30);
                // Any failure sets the retry time above, so the timer waits 30 minutes before
                // starting another automatic run.
                Notify?.Invoke("Mídia Server Conteúdos", "O download teve falhas e será tentado de novo em 30 minutos.");
            }
        }
        catch (Exception ex) when (ex is WebDavException or System.Net.Http.HttpRequestException or IOException)
        {
            StatusText = "Não foi possível baixar: " + ex.Message;
            AddLog(StatusText);
            // Network and file errors also delay the next automatic attempt by 30 minutes; other
            // exception types are not caught here.
            _retryAt = DateTime.Now.AddMinutes(30);
        }
        finally
        {
            // Runs on every exit, including the cancelled return, so a new sync can start and the
            // footer shows the next scheduled time.
            IsSyncing = false;
            _cts = null;
            RefreshFooter();
        }
    }

    private async Task OnTimerAsync()
    {
        RefreshFooter();
        // Skips while a sync runs or before the retry time, even when the schedule says a run is
        // due.
        if (IsSyncing || DateTime.Now < _retryAt) return;
        if (_settings.IsDue(DateTime.Now)) await RunSyncAsync(automatic: true);
    }

    // ----------------------------------------------------------------
    private void Persist(Action change)
    {
        // Hooks fire while the constructor copies settings in; skipping then avoids saving values
        // that came from the settings anyway.
        if (_loading) return;
        change();
        _settings.Save();
        RefreshFooter();
    }

    [RelayCommand]
    private void BrowseDestination()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Pasta onde os conteúdos serão guardados",
            InitialDirectory = Directory.Exists(DestinationFolder) ? DestinationFolder : null
        };
        // Assigning DestinationFolder fires its change hook, which saves the new path.
        if (dialog.ShowDialog() == true) DestinationFolder = dialog.FolderName;
    }

    [RelayCommand]
    private void OpenDestination()
    {
        // UseShellExecute lets the shell open the folder with its default handler.
        if (Directory.Exists(DestinationFolder))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DestinationFolder) { UseShellExecute = true });
    }

    private void RefreshFooter()
    {
        var next = _settings.NextScheduled(DateTime.Now);
        var last = _settings.LastSyncUtc.HasValue
            ? "Último download: " + _settings.LastSyncUtc.Value.ToLocalTime().ToString("dd/MM HH:mm")
            : "Ainda não baixou";
        // Shows "pending" when a run is due and none is running. Otherwise a next time shows
        // "hoje" if it falls on today's date and "amanhã" for any other date. With no next time,
        // automatic download is shown as off.
        var nextText = next.HasValue && !IsSyncing && _settings.IsDue(DateTime.Now)
            ? "Download automático pendente (começa em instantes)"
            : next.HasValue
                ? "Próximo download automático: " + (next.Value.Date == DateTime.Today ? "hoje" : "amanhã") + " às " + next.Value.ToString("HH:mm")
                : "Download automático desligado";
        // Left empty while logged out.
        FooterText = IsLoggedIn ? last + "  ·  " + nextText : "";
    }

    partial void OnIsLoggedInChanged(bool value) => OnPropertyChanged(nameof(LoginVisibility));
    partial void OnIsBusyLoginChanged(bool value) => OnPropertyChanged(nameof(CanLogin));
    partial void OnIsCalculatingChanged(bool value) => OnPropertyChanged(nameof(CanCalculate));
    /// <summary>
    /// Also depends on the number of categories, whose change LoadCategoriesAsync raises after
    /// rebuilding the list.
    /// </summary>
    public bool CanCalculate => !IsCalculating && Categories.Count > 0;
    partial void OnIsSyncingChanged(bool value) => OnPropertyChanged(nameof(CanSync));

    partial void OnDestinationFolderChanged(string value) => Persist(() => _settings.DestinationFolder = value);
    partial void OnScheduleEnabledChanged(bool value) => Persist(() => _settings.ScheduleEnabled = value);
    partial void OnScheduleTimeChanged(string value)
    {
        // Accepts one- or two-digit hours, such as "6:30" or "06:30". Invalid text shows
        // ScheduleError and leaves the saved time unchanged, though the property keeps what was
        // typed.
        if (!TimeSpan.TryParseExact(value.Trim(), "h\\:mm", null, out var ts) && !TimeSpan.TryParseExact(value.Trim(), "hh\\:mm", null, out ts))
        { ScheduleError = "Use o formato HH:MM (ex.: 06:30)."; return; }
        ScheduleError = "";
        // Saved with two-digit fields, so "6:30" is stored as "06:30".
        Persist(() => _settings.ScheduleTime = $"{ts.Hours:00}:{ts.Minutes:00}");
    }
    /// <summary>
    /// Startup registration changes in the same step, so it never runs while values are being
    /// loaded.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool value) => Persist(() => { _settings.StartWithWindows = value; StartupRegistration.Set(value); });
    partial void OnKeepInBackgroundChanged(bool value) => Persist(() => _settings.KeepInBackground = value);
    partial void OnDeleteRemovedChanged(bool value) => Persist(() => _settings.DeleteRemoved = value);
    partial void OnFlatFolderChanged(bool value) => Persist(() => _settings.FlatFolder = value);
    /// <summary>
    /// The property keeps any value, but the saved one is clamped to 1–4; for example, 8 is stored
    /// as 4.
    /// </summary>
    partial void OnParallelChanged(int value) => Persist(() => _settings.Parallel = Math.Clamp(value, 1, 4));
    public int ParallelValue { get => Parallel; set => Parallel = value; }

    /// <summary>
    /// Uses 1024-based units, with one decimal for MB and GB and whole numbers for KB. For example,
    /// 1,572,864 bytes gives "1.5 MB", and 1536 bytes gives "2 KB" because 1.5 rounds up. The
    /// decimal separator follows the current culture.
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1073741824.0:0.0} GB",
        >= 1024L * 1024 => $"{bytes / 1048576.0:0.0} MB",
        >= 1024L => $"{bytes / 1024.0:0} KB",
        _ => bytes + " B"
    };
}
