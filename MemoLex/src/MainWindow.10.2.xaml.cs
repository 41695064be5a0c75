/*
 * Handles chip selection in a word's morpheme breakdown, saves edits to mnemonic notes, and drives
 * the onboarding tour. ToggleChip and DeselectEmptyArea change the shared `selected` set, and both
 * hand off to Redraw, which treats an empty set and a full set alike as showing everything.
 * SaveNoteEditAsync first stores the edit locally through ApplyNoteEdit. When syncing, it then
 * saves to the API and applies the edit again with the cloud-assigned values. Tour steps may open
 * the settings dialog lazily and keep it in _tourSettings until a main-window step or
 * FinishOnboarding closes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
namespace MemoLex;

public partial class MainWindow : Window
{
    private void ToggleChip(int choice, Button clickedChip)
    {
        // Nothing selected and everything selected both mean the whole word is shown, so a click
        // here starts a fresh single selection; with three chips and none chosen, clicking chip 1
        // gives {1}.
        if (selected.Count == 0 || selected.Count == buttons.Count)
        {
            selected.Clear();
            selected.Add(choice);
        }
        else if (selected.Contains(choice))
        {
            // Deselecting the only chosen chip empties the set, which returns to the whole-word
            // view.
            if (selected.Count == 1) selected.Clear();
            else selected.Remove(choice);
        }
        else
        {
            selected.Add(choice);
            // A full selection is stored as empty: with three chips and {0,1} chosen, clicking
            // chip 2 clears the set.
            if (selected.Count == buttons.Count) selected.Clear();
        }
        Redraw(clickedChip);
    }

    private void DeselectEmptyArea(object sender, MouseButtonEventArgs e)
    {
        // Clicks whose original source is a button are left to that button's handler, and an empty
        // selection has nothing to clear.
        if (e.OriginalSource is Button || selected.Count == 0) return;
        selected.Clear();
        Redraw(null);
    }

    private void Redraw(Button? clickedChip)
    {
        var all = selected.Count == 0 || selected.Count == buttons.Count;
        cognatesRow.Children.Clear();
        cognatesRow.Visibility = Visibility.Collapsed;
        familyDrawer.Visibility = Visibility.Collapsed;
        // The cognate row and drawer are rebuilt on every redraw, so any expanded family is
        // forgotten.
        expandedFamilyKey = null;
        if (all) detail.Text = breakdown.Explanation;
        else
        {
            // Sorting by index keeps explanation lines in chip order, and indices missing from
            // `buttons` are dropped.
            var chosen = selected.OrderBy(i => i).Where(buttons.ContainsKey)
                .Select(i => buttons[i].Item2).ToArray();
            // Parts without a focus explanation fall back to "form · meaning".
            detail.Text = string.Join("\n", chosen.Select(p => p.FocusExplanation ?? $"{p.Form} · {p.Meaning}"));

            // Sibling cognates contributed by the selected morpheme(s).
            var cognates = chosen
                .SelectMany(p => p.Examples ?? Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(6)
                .ToArray();
            // Examples from all chosen parts are merged without case-sensitive duplicates and
            // capped at six before any pills are built.
            if (cognates.Length > 0)
            {
                var label = new TextBlock
                {
                    Text = "同根词：",
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 4)
                };
                label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                cognatesRow.Children.Add(label);
                foreach (var target in cognates)
                {
                    var pill = new Button { Content = target, FontSize = 11, Padding = new Thickness(8, 2.5, 8, 2.5), Margin = new Thickness(0, 0, 5, 4), ToolTip = $"点击查询「{target}」" };
                    if (pillStyle != null) pill.Style = pillStyle;
                    // Each pill marks its click handled and loads the cognate as a new lookup.
                    pill.Click += async (_, e) => { e.Handled = true; await LoadWordAsync(target, true, true, null, false, false); };
                    cognatesRow.Children.Add(pill);
                }
            }
            // The family button needs exactly one chosen part, and FindMorphemeFamily is asked for
            // at most one entry, so the call only tests whether any family exists.
            if (chosen.Length == 1 && _mnemonics.FindMorphemeFamily(chosen[0].Form, chosen[0].Meaning, currentWord, null, 1).Count > 0)
            {
                var primary = chosen[0];
                var family = new Button { Content = "同根词家族 →", FontSize = 11, FontWeight = FontWeights.SemiBold, Padding = new Thickness(9, 2.5, 9, 2.5), Margin = new Thickness(2, 0, 0, 4) };
                if (pillStyle != null) family.Style = pillStyle;
                family.Click += (_, e) => { e.Handled = true; ShowMorphemeFamilyDrawer(primary); };
                cognatesRow.Children.Add(family);
                // The practice button appears only when MorphemeGroupPractice.Build produces a
                // group from up to six words.
                if (MorphemeGroupPractice.Build(_mnemonics, primary.Form, primary.Meaning, currentWord, w => _dictionary.Lookup(w)?.DisplayMeaning, BuildPriorityWordSet(), 6) is not null)
                {
                    var practice = new Button { Content = "练这组", FontSize = 11, FontWeight = FontWeights.SemiBold, Padding = new Thickness(10, 2.5, 10, 2.5), Margin = new Thickness(5, 0, 0, 4), ToolTip = "把这组同根词放在一起对比词缀并做辨析小测" };
                    if (Application.Current?.TryFindResource("AccentButton") is Style accent) practice.Style = accent;
                    practice.Click += (_, e) => { e.Handled = true; OpenMorphemePractice(primary.Form, primary.Meaning, currentWord); };
                    cognatesRow.Children.Add(practice);
                }
            }
            if (cognatesRow.Children.Count > 0) cognatesRow.Visibility = Visibility.Visible;
        }
        // Chips take one of three looks: all shown (pill background, lighter shadow), explicitly
        // selected (selected background, stronger shadow), or left out while others are selected
        // (surface background, no shadow).
        foreach (var (i, (button, _)) in buttons)
        {
            var chosen = all || selected.Contains(i);
            var isSelected = !all && selected.Contains(i);
            button.SetResourceReference(Control.BackgroundProperty, chosen ? isSelected ? "SelectedBgBrush" : "PillBgBrush" : "SurfaceBrush");
            button.BorderBrush = Brush(isSelected ? "#19ACF2" : chosen ? "#38B8F6" : ThemeManager.IsDark ? "#345068" : "#C6E4F7");
            button.Opacity = 1;
            button.Effect = chosen ? Shadow(isSelected ? .22 : .15) : null;
        }
        // Only a direct chip click gets the pop animation, and the detail text is revealed in
        // every case.
        if (clickedChip is not null) UiMotion.Pop(clickedChip, 1.04, 180);
        UiMotion.Reveal(detail, 3);
    }

    /// <summary>
    /// A notes response counts only if it was not cancelled and the version, word, account version
    /// and credential captured at request time still match the current ones.
    /// </summary>
    private bool IsNotesRequestCurrent(CancellationToken token, int version, int accountVersion, string credential, string word)
        => !token.IsCancellationRequested && version == _notesVersion && word == _word
            && accountVersion == _accountVersion && credential == _tokens.CredentialKey;

    /// <summary>
    /// The local id of a cloud note is its cloud id prefixed with "cloud:".
    /// </summary>
    private static StoredMnemonic ToStoredMnemonic(MemoNote note, string accountKey)
        => new StoredMnemonic("cloud:" + note.Id, note.NoteType, note.Text, note.Id, "cloud", accountKey);

    private async Task SaveNoteEditAsync(StoredMnemonic note, string word, string accountKey, int account,
        string type, string text, bool sync)
    {
        // The edit is marked as a user note and saved locally before any network work, so a failed
        // sync still leaves it stored.
        var edited = note with { NoteType = type, Text = text, Origin = "user" };
        ApplyNoteEdit(word, accountKey, note, edited);
        if (!sync) return;
        // If the account changed after the editor opened, the local copy stays but the sync is
        // refused.
        if (account != _accountVersion)
            throw new MaiMemoException("账号已变更，本地已保存，请重新打开助记后同步。", null);
        try
        {
            // Reuses the loaded vocabulary when its spelling matches case-insensitively; otherwise
            // the word is resolved through the API.
            var vocabulary = _vocabulary?.Spelling.Equals(word, StringComparison.OrdinalIgnoreCase) ?? false
                ? _vocabulary
                : await _api.ResolveWordAsync(word, default);
            if (vocabulary is null) throw new MaiMemoException("墨墨尚未收录这个单词。", null);
            // The existing cloud id is sent only when the note belongs to this same account;
            // otherwise null is passed.
            var saved = await _api.SaveNoteAsync(vocabulary.Id, note.AccountKey == accountKey ? note.CloudId : null,
                type, text, _accountCts.Token);
            // Values returned by the server replace the local ones, and the note becomes a cloud
            // note for this account.
            edited = edited with { CloudId = saved.Id, NoteType = saved.NoteType, Text = saved.Text, Origin = "cloud", AccountKey = accountKey };
            note = edited;
            ApplyNoteEdit(word, accountKey, note, edited);
        }
        catch (Exception ex)
        {
            // Every failure, including the unknown-word case above, is recorded on the account and
            // rethrown with a message saying the note was kept locally.
            SetAccountError(ex);
            throw new MaiMemoException("已保存到本地，未能同步到墨墨：" + UserError(ex), null);
        }
    }

    private void ApplyNoteEdit(string word, string accountKey, StoredMnemonic note, StoredMnemonic value)
    {
        // Replaces the note with the same Id in the in-memory list, or appends it if none matches.
        var notes = _mnemonics.Get(word, accountKey).ToList();
        var index = notes.FindIndex(item => item.Id == note.Id);
        if (index < 0) notes.Add(value);
        else notes[index] = value;
        _mnemonics.SaveEdit(word, value, accountKey);
        // Drops the cached cloud notes for this credential (or "offline") and the lowercased word,
        // so the next load cannot show stale notes.
        _cloudCache.Remove((_accountCredentialKey ?? "offline") + ":" + word.ToLowerInvariant());
        // The notes panel is re-rendered only if the edited word is still the one displayed.
        if (word == _word)
        {
            RenderNotes(word, notes, value.Origin == "cloud");
            NotesHintText.Text = value.Origin == "cloud" ? "已同步到墨墨。" : "已保存到本机。";
        }
    }

    private TourSpot ShowTourSpot(bool translation, FrameworkElement target)
    {
        // Closes any settings dialog left open by an earlier settings step before showing a
        // main-window target.
        var settings = _tourSettings;
        _tourSettings = null;
        settings?.Close();
        if (translation) EnterTranslationView();
        else
        {
            _viewTarget = ViewTarget.Word;
            TranslationView.Visibility = ChineseSearchView.Visibility = Visibility.Collapsed;
            ResultScroll.Visibility = Visibility.Visible;
            ResultScroll.ScrollToTop();
            UpdateHeader();
        }
        return new TourSpot(this, target);
    }

    private TourSpot ShowSettingsTourSpot(string page, string control)
    {
        // The dialog is built once and reused across consecutive settings steps.
        if (_tourSettings == null)
        {
            _tourSettings = SettingsDialog.Build(this, _tokens, _preferences, ValidateGlobalShortcut, null,
                ReloadAccountAsync, null, _updates, StartOnboarding, ApplySettingsUI);
            // Closing the dialog skips the tour, unless the close happens while the tour is
            // changing step.
            _tourSettings.Closed += (_, _) =>
            {
                var tour = _onboardingTour;
                if (tour != null && !tour.ChangingStep) _onboardingTour.Skip();
            };
        }
        ((ListBox)_tourSettings.FindName("SettingsNav")).SelectedItem = page;
        // Selecting the nav page first makes the named control the one on screen when the spot is
        // shown.
        return new TourSpot(_tourSettings, (FrameworkElement)_tourSettings.FindName(control));
    }

    /// <summary>
    /// The order of this array is the order of the tour steps.
    /// </summary>
    private Func<TourSpot>[] OnboardingTourSpots() => new Func<TourSpot>[]
    {
        () => ShowTourSpot(false, BodyGrid),
        () => ShowSettingsTourSpot("墨墨账号", "OfficialLoginButton"),
        () => ShowTourSpot(false, StubbornCard),
        () => ShowTourSpot(false, CloudNotepadCard),
        () => ShowTourSpot(false, TodayPlanButton),
        () => ShowTourSpot(false, AddTodayButton),
        () => ShowTourSpot(true, TranslationInput),
        () => ShowTourSpot(true, ScreenshotButton),
        () => ShowSettingsTourSpot("鼠标取词", "HoverLookupEnabled"),
        () => ShowSettingsTourSpot("常规", "DoubleCopyEnabled"),
        () => ShowSettingsTourSpot("常规", "ShowExamCountdown"),
        () => ShowSettingsTourSpot("关于与赞助", "SupportQuarkButton"),
    };

    private async void FinishOnboarding(ViewState origin)
    {
        // Tour and dialog state are cleared and completion is saved before the shortcut and hover
        // lookup are refreshed.
        _onboardingTour = null;
        var settings = _tourSettings;
        _tourSettings = null;
        settings?.Close();
        _preferences.OnboardingCompleted = true;
        _preferences.Save();
        _editingSettings = false;
        _navigating = false;
        RefreshGlobalShortcut();
        RefreshHoverLookup();
        QueuePendingUpdateNotice();
        try
        {
            // Returns the user to the view they had before the tour, and a cancelled reload is
            // ignored.
            if (origin.Target == ViewTarget.Translation) RestoreTranslationView(origin);
            else if (origin.Target == ViewTarget.ChineseSearch && origin.Chinese is { } chinese)
                await SearchChineseAsync(chinese.Query, false, false, chinese);
            else if (ValidWord(origin.Word))
                await LoadWordAsync(origin.Word, false, false, origin, false, false);
        }
        catch (OperationCanceledException) { }
    }
}
