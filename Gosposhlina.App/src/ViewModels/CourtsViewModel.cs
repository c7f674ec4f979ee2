/*
 * Backs a searchable, paged catalogue of courts and a detail panel showing the selected court's
 * contact and payment details. Typing in the query box or changing the type filter restarts the
 * search from the first page; LoadMore appends the next page. Each new search cancels the previous
 * one through _searchCts, so only the latest response reaches Results. Work that may finish off
 * the UI thread goes through RunOnUi, which uses the dispatcher captured in the constructor. A
 * change to the courts API token in settings reloads the type list and searches again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Courts;
using Microsoft.UI.Dispatching;

namespace Gosposhlina.App.ViewModels;

/// <summary>Каталог судов Gosposhlina с реквизитами для оплаты.</summary>
public sealed partial class CourtsViewModel : ObservableObject
{
    /// <summary>
    /// Used both as the request limit and as the step between page offsets.
    /// </summary>
    private const int PageSize = 40;

    /// <summary>
    /// Captured from the constructing thread, so the view model must be created on the UI thread;
    /// the timer and RunOnUi both rely on it.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    private CancellationTokenSource? _searchCts;
    private DispatcherQueueTimer? _debounceTimer;
    /// <summary>
    /// One-based page number; only LoadMore raises it, and filter or query changes set it back to
    /// 1.
    /// </summary>
    private int _page = 1;

    public CourtsViewModel()
    {
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        AppServices.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettingsService.CourtsApiToken))
            {
                // HasToken and NeedsToken are computed from settings, so their change has to be
                // raised by hand here.
                OnPropertyChanged(nameof(HasToken));
                OnPropertyChanged(nameof(NeedsToken));
                _ = LoadTypesAndSearchAsync();
            }
        };
        _ = LoadTypesAndSearchAsync();
    }

    public ObservableCollection<CourtListItemViewModel> Results { get; } = [];
    /// <summary>
    /// Index 0 is the "all types" entry, so TypeFilterIndex - 1 is the position in _types.
    /// </summary>
    public ObservableCollection<string> TypeFilters { get; } = ["Все типы"];

    private readonly List<CourtTypeInfo> _types = [];

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private int _typeFilterIndex;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private bool _hasError;

    [ObservableProperty] private bool _hasSelection;
    [ObservableProperty] private Court? _selected;
    [ObservableProperty] private string _detailTitle = "";
    [ObservableProperty] private string _detailType = "";
    [ObservableProperty] private string _detailCode = "";
    [ObservableProperty] private string _detailAddress = "";
    [ObservableProperty] private string _detailWebsite = "";
    [ObservableProperty] private string _detailPhone = "";
    [ObservableProperty] private string _detailEmail = "";
    [ObservableProperty] private string _detailHierarchy = "";
    [ObservableProperty] private string _detailReceiver = "";
    [ObservableProperty] private string _detailInn = "";
    [ObservableProperty] private string _detailKpp = "";
    [ObservableProperty] private string _detailBank = "";
    [ObservableProperty] private string _detailBik = "";
    [ObservableProperty] private string _detailAccount = "";
    [ObservableProperty] private string _detailCorr = "";
    [ObservableProperty] private string _detailOktmo = "";
    [ObservableProperty] private string _detailKbk = "";

    [ObservableProperty]
    private bool _canLoadMore;

    [ObservableProperty]
    private string _copyFeedback = "";

    public bool HasToken => AppServices.Settings.HasCourtsApiToken;
    public bool NeedsToken => !HasToken;

    /// <summary>Debounce-поиск при наборе текста.</summary>
    partial void OnQueryChanged(string value)
    {
        ScheduleSearch();
    }

    private void ScheduleSearch()
    {
        // One timer is created lazily and reused. Removing the handler before adding it keeps
        // exactly one Tick subscription, and Start restarts the 400 ms wait, so the search runs
        // 400 ms after the last keystroke.
        _debounceTimer ??= _dispatcher.CreateTimer();
        _debounceTimer.Interval = TimeSpan.FromMilliseconds(400);
        _debounceTimer.IsRepeating = false;
        _debounceTimer.Tick -= OnDebounceTick;
        _debounceTimer.Tick += OnDebounceTick;
        _debounceTimer.Start();
    }

    private void OnDebounceTick(DispatcherQueueTimer sender, object args)
    {
        _page = 1;
        _ = SearchAsync(reset: true);
    }

    partial void OnTypeFilterIndexChanged(int value)
    {
        _page = 1;
        _ = SearchAsync(reset: true);
    }

    private async Task LoadTypesAndSearchAsync()
    {
        if (!HasToken)
        {
            RunOnUi(() =>
            {
                // Without a token nothing is requested; the list and selection are cleared so old
                // results do not stay on screen.
                Status = "Укажите токен API судов в Настройках.";
                Results.Clear();
                ClearSelection();
            });
            return;
        }

        try
        {
            // The continuation comes back to the UI thread, so the type list is rebuilt and the
            // search below started there, not beside it on a pool thread.
            var types = await AppServices.Courts.GetCourtTypesAsync();
            RunOnUi(() =>
            {
                _types.Clear();
                _types.AddRange(types);
                TypeFilters.Clear();
                TypeFilters.Add("Все типы");
                foreach (var t in _types)
                    TypeFilters.Add($"{t.Name} ({t.Code})");

                // If the index changes, its change handler starts a search, and the SearchAsync
                // call below then cancels that one through _searchCts.
                if (TypeFilterIndex != 0) TypeFilterIndex = 0;
            });
        }
        catch
        {
            // не блокируем поиск из-за ошибки справочника
        }

        await SearchAsync(reset: true);
    }

    private async Task SearchAsync(bool reset)
    {
        if (!HasToken)
        {
            RunOnUi(() => Status = "Укажите токен API судов в Настройках.");
            return;
        }

        // Cancelling the previous token marks an older search as stale before this one sends its
        // request.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;

        RunOnUi(() =>
        {
            IsBusy = true;
            HasError = false;
            Error = "";
        });

        try
        {
            var queryText = Query.Trim();
            string? courtType = null;
            // The bounds check drops a filter index that no longer matches a loaded type, so the
            // search falls back to all types.
            if (TypeFilterIndex > 0 && TypeFilterIndex - 1 < _types.Count)
                courtType = _types[TypeFilterIndex - 1].Code;

            var request = new CourtSearchRequest
            {
                Limit = PageSize,
                Offset = reset ? 0 : (_page - 1) * PageSize,
                CourtType = courtType,
            };

            // A one-character or empty query adds no name condition, so every court of the chosen
            // type is listed.
            if (queryText.Length >= 2)
                request.Name = new CourtStringMatch { Value = queryText, Match = "contains" };

            var response = await AppServices.Courts.SearchAsync(request, ct).ConfigureAwait(false);
            // A newer search replaced this one while it waited; its response is dropped so it
            // cannot mix into the newer results.
            if (ct.IsCancellationRequested) return;

            RunOnUi(() =>
            {
                if (reset) Results.Clear();

                foreach (var c in response.Items)
                    Results.Add(new CourtListItemViewModel(c));

                var shown = Results.Count;
                // Counts what is on screen against the server total. For example, with 95 results,
                // pages of 40 show 40, then 80, then 95, at which point loading more is switched
                // off.
                CanLoadMore = shown < response.Total;
                Status = response.Total == 0
                    ? "Ничего не найдено"
                    : $"Найдено: {response.Total}. Показано: {shown}.";
            });
        }
        catch (OperationCanceledException)
        {
            // отмена устаревшего запроса
        }
        catch (Exception ex)
        {
            RunOnUi(() =>
            {
                HasError = true;
                Error = ex.Message;
                Status = "Ошибка поиска";
            });
        }
        finally
        {
            // A search replaced by a newer one leaves the busy flag to that search.
            if (!ct.IsCancellationRequested) RunOnUi(() => IsBusy = false);
        }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // IsBusy blocks a second page request while one is in flight, which would otherwise raise
        // _page twice.
        if (!CanLoadMore || IsBusy) return;
        _page++;
        await SearchAsync(reset: false);
    }

    [RelayCommand]
    private void SelectCourt(CourtListItemViewModel? item)
    {
        // A null item or an item without a court is ignored and leaves the current selection
        // unchanged.
        if (item?.Court is null) return;

        var c = item.Court;
        Selected = c;
        HasSelection = true;
        DetailTitle = c.Name;
        DetailType = c.TypeLabel;
        DetailCode = c.CodeOrDash;
        DetailAddress = NullDash(c.Address);
        DetailWebsite = NullDash(c.Website);
        DetailPhone = NullDash(c.Phone);
        DetailEmail = NullDash(c.Email);
        DetailReceiver = NullDash(c.PaymentReceiver);
        DetailInn = NullDash(c.Inn);
        DetailKpp = NullDash(c.Kpp);
        DetailBank = NullDash(c.Bank);
        DetailBik = NullDash(c.Bik);
        DetailAccount = NullDash(c.PersonalAccount);
        DetailCorr = NullDash(c.CorrAccount);
        DetailOktmo = NullDash(c.Oktmo);
        DetailKbk = NullDash(c.CourtType?.Kbk);
        // The hierarchy list is reversed and the court's own name is appended. For example, [A, B]
        // for court C gives "B → A → C".
        DetailHierarchy = c.Hierarchy.Count == 0
            ? c.Name
            : string.Join(" → ", c.Hierarchy.AsEnumerable().Reverse().Select(h => h.Name).Append(c.Name));
        // Clears any copy message left over from a previously selected court.
        CopyFeedback = "";
    }

    [RelayCommand]
    private void ClearSelection()
    {
        Selected = null;
        HasSelection = false;
        // Only the title is reset; the other detail fields keep the last court's values until the
        // next selection.
        DetailTitle = "";
    }

    [RelayCommand]
    private void CopyPayments()
    {
        if (Selected is null) return;
        // Raw values are used here instead of NullDash, so an empty field copies as a label with
        // nothing after it.
        var text = string.Join(Environment.NewLine, new[]
        {
            $"Суд: {Selected.Name}",
            $"Код: {Selected.Code}",
            $"Получатель: {Selected.PaymentReceiver}",
            $"ИНН: {Selected.Inn}",
            $"КПП: {Selected.Kpp}",
            $"Банк: {Selected.Bank}",
            $"БИК: {Selected.Bik}",
            $"Счёт: {Selected.PersonalAccount}",
            $"Корр. счёт: {Selected.CorrAccount}",
            $"ОКТМО: {Selected.Oktmo}",
            $"КБК: {Selected.CourtType?.Kbk}",
        });
        ClipboardHelper.CopyText(text);
        CopyFeedback = "Реквизиты скопированы";
    }

    private void RunOnUi(Action action)
    {
        // On the UI thread the action runs at once; from a pool thread, such as after the
        // ConfigureAwait(false) in SearchAsync, it is queued to the dispatcher.
        if (_dispatcher.HasThreadAccess) action();
        else _dispatcher.TryEnqueue(() => action());
    }

    /// <summary>
    /// Null, empty or whitespace-only values are shown as an em dash.
    /// </summary>
    private static string NullDash(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value;
}
