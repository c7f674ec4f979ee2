/*
 * Lets the user search the law text from AppServices.Law and step through the matches. Every
 * change to SearchQuery reruns the search, which refills Hits and Matches, moves to the first
 * match and raises MatchesChanged. The next, previous and jump commands move CurrentMatchIndex,
 * refresh the status and counter text through UpdateMatchUi, then raise RequestScrollToMatch with
 * the new index. An index of -1 means there is no current match.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Law;

namespace Gosposhlina.App.ViewModels;

public sealed partial class LawViewModel : ObservableObject
{
    public const string SourceStatus =
        "НК РФ, статьи 333.19 и 333.21. Редакция от 04.08.2026, действующая с 01.10.2026. Проверено 11.10.2026.";

    public ObservableCollection<LawSearchHit> Hits { get; } = new();

    public IReadOnlyList<LawTextMatch> Matches { get; private set; } = Array.Empty<LawTextMatch>();

    [ObservableProperty]
    private string _searchQuery = "";

    [ObservableProperty]
    private string _documentText = "";

    [ObservableProperty]
    private string _status = SourceStatus;

    [ObservableProperty]
    private bool _hasHits;

    [ObservableProperty]
    private bool _canNavigate;

    [ObservableProperty]
    private int _currentMatchIndex = -1;

    [ObservableProperty]
    private string _matchPositionText = "";

    public event Action? MatchesChanged;

    public event Action<int>? RequestScrollToMatch;

    /// <summary>
    /// Yields null whenever the index is -1 or past the end of Matches.
    /// </summary>
    public LawTextMatch? CurrentMatch =>
        CurrentMatchIndex >= 0 && CurrentMatchIndex < Matches.Count
            ? Matches[CurrentMatchIndex]
            : null;

    public LawViewModel()
    {
        DocumentText = AppServices.Law.FullText;
    }

    partial void OnSearchQueryChanged(string value)
    {
        RunSearch();
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchQuery = "";
    }

    [RelayCommand]
    private void GoNext()
    {
        if (Matches.Count == 0)
        {
            return;
        }

        // Wraps forward: with 3 matches, index 2 becomes 0.
        CurrentMatchIndex = (CurrentMatchIndex + 1) % Matches.Count;
        UpdateMatchUi();
        RequestScrollToMatch?.Invoke(CurrentMatchIndex);
    }

    [RelayCommand]
    private void GoPrevious()
    {
        if (Matches.Count == 0)
        {
            return;
        }

        // Wraps backward: index 0, or -1 with no current match, goes to the last match, so with 3
        // matches 0 becomes 2.
        CurrentMatchIndex = CurrentMatchIndex <= 0
            ? Matches.Count - 1
            : CurrentMatchIndex - 1;
        UpdateMatchUi();
        RequestScrollToMatch?.Invoke(CurrentMatchIndex);
    }

    [RelayCommand]
    private void JumpToHit(LawSearchHit? hit)
    {
        if (hit is null || Matches.Count == 0)
        {
            return;
        }

        var index = -1;
        for (var i = 0; i < Matches.Count; i++)
        {
            // The first match sharing either the start index or the line number wins, so a hit on
            // a line with several matches lands on the earliest of them in Matches.
            if (Matches[i].StartIndex == hit.StartIndex || Matches[i].LineNumber == hit.LineNumber)
            {
                index = i;
                break;
            }
        }

        // A hit with no matching entry leaves the current position and text unchanged.
        if (index < 0)
        {
            return;
        }

        CurrentMatchIndex = index;
        UpdateMatchUi();
        RequestScrollToMatch?.Invoke(CurrentMatchIndex);
    }

    private void RunSearch()
    {
        // Hits is cleared before the blank check, so clearing the query empties the list as well.
        Hits.Clear();
        if (string.IsNullOrWhiteSpace(SearchQuery))
        {
            Matches = Array.Empty<LawTextMatch>();
            CurrentMatchIndex = -1;
            HasHits = false;
            CanNavigate = false;
            MatchPositionText = "";
            Status = SourceStatus;
            // Listeners are notified of the emptied Matches too, not only of new results.
            MatchesChanged?.Invoke();
            return;
        }

        // Matches and Hits come from separate calls, so HasHits and CanNavigate are set
        // independently and can differ.
        Matches = AppServices.Law.FindMatches(SearchQuery, 200);
        var results = AppServices.Law.Search(SearchQuery, 40);
        foreach (var hit in results)
        {
            Hits.Add(hit);
        }

        HasHits = Hits.Count > 0;
        CanNavigate = Matches.Count > 0;
        CurrentMatchIndex = Matches.Count > 0 ? 0 : -1;
        UpdateMatchUi();
        MatchesChanged?.Invoke();
        if (CurrentMatchIndex >= 0)
        {
            RequestScrollToMatch?.Invoke(CurrentMatchIndex);
        }
    }

    private void UpdateMatchUi()
    {
        if (Matches.Count == 0)
        {
            Status = "Ничего не найдено";
            MatchPositionText = "";
            return;
        }

        Status = $"Найдено совпадений: {Matches.Count}";
        // Shown one-based: index 0 of 5 matches reads "1 / 5".
        MatchPositionText = $"{CurrentMatchIndex + 1} / {Matches.Count}";
    }
}
