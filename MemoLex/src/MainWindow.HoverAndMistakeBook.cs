/*
 * Resolves the dictionary entry and stored mnemonics shown for a hovered word, and hosts a nested
 * helper through which the mistake-book UI lists, removes, quizzes and adds mistaken words to a
 * notepad. Hover lookup tries the normalized word first, then the word without a trailing "'s",
 * then, if the preference allows, the first similar word from the related-word lookup. The
 * helper's public fields must be assigned before any method runs, because every method reaches
 * through owner to the window's dictionary, mistake book, mnemonics, speech or notepad API.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MemoLex.Services;
using WinFormsApplication = System.Windows.Forms.Application;
using Forms = System.Windows.Forms;
using MemoLex.Core;
using MemoLex.Desktop;
using Microsoft.Web.WebView2.Core;

namespace MemoLex;

public partial class MainWindow : Window
{
    private sealed record StudyWordSnapshot(DateTime CheckedAt, TodayStudyStatus? Status, string? Error = null, bool Missing = false);
    private sealed record TranslationSnapshot(string Input, string Direction, string Output, string Source, double ScrollOffset, string Provider);

    private async Task<(Core.DictionaryEntry? Entry, IReadOnlyList<StoredMnemonic> Mnemonics)> ResolveHoverEntryAsync(string word, CancellationToken cancellation)
    {
        var key = ExampleText.NormalizeLookup(word);
        var entry = _dictionary.Lookup(key);
        // The possessive fallback runs only when the full key misses: "teacher's" becomes
        // "teacher" by dropping the last two characters.
        if (entry == null && key.EndsWith("'s", StringComparison.OrdinalIgnoreCase))
        {
            entry = _dictionary.Lookup(key.Substring(0, key.Length - 2));
        }

        // Runs both when nothing was found and when an entry exists with a blank translation; the
        // entry is then replaced by whatever the nearest word's lookup returns, including null.
        if (string.IsNullOrWhiteSpace(entry?.translation) && _preferences.HoverNearest)
        {
            var relations = await _related.LookupAsync(key, cancellation);
            var nearest = relations.Similar.FirstOrDefault();
            if (nearest != null)
            {
                entry = _dictionary.Lookup(nearest.Word);
            }
        }

        // Mnemonics are keyed by the resolved headword rather than the hovered text, so
        // "teacher's" shares the mnemonics of "teacher"; with no entry an empty list is returned.
        IReadOnlyList<StoredMnemonic> mnemonics = entry != null
            ? _mnemonics.Get(entry.word, MnemonicAccountKey)
            : Array.Empty<StoredMnemonic>();
        return (entry, mnemonics);
    }

    private sealed partial class MistakeBookActions
    {
        /// <summary>
        /// Assigned by the creator after construction; the null! initializers mean no method checks
        /// them for null.
        /// </summary>
        public MainWindow owner = null!;
        public CloudNotepad activePad = null!;
        public Func<string, string?> MnemonicTextLookup = null!;
        public Func<string, EnglishAccent, Task> SpeechPlayer = null!;
        public Func<string, IReadOnlyList<StoredMnemonic>> MnemonicsLookup = null!;

        internal async Task<string> AddWordsToNotepadAsync(IReadOnlyList<string> words)
        {
            // The notepad is re-read by id so duplicates are checked against its current content
            // rather than the cached activePad.
            var pad = await owner.ReadNotepadAsync(activePad.Id);
            // The comparison ignores case, so "Apple" already in the pad blocks adding "apple".
            var existing = new HashSet<string>(NotepadContent.Words(pad.Content), StringComparer.OrdinalIgnoreCase);
            var wordsToAdd = words.Where(w => !existing.Contains(w)).ToArray();
            if (wordsToAdd.Length == 0)
            {
                // No update request is sent in this case, so nothing on the server changes.
                return $"所选 {words.Count} 个错题均已在「{pad.Title}」中。";
            }

            var content = NotepadContent.AddWords(pad.Content, wordsToAdd);
            var updated = await owner._api.UpdateNotepadAsync(pad, pad.Title, pad.Brief, content, owner._accountCts.Token);
            // The returned notepad replaces the window's copy so other views see the server's
            // version.
            owner.ApplyNotepadSnapshot(updated);
            // For 5 selected words of which 2 already exist, 3 are added and the suffix reports 2
            // skipped; the suffix is empty when none were skipped.
            return $"✓ 已将 {wordsToAdd.Length} 个错题加入「{updated.Title}」"
                + (words.Count > wordsToAdd.Length ? $"（跳过 {words.Count - wordsToAdd.Length} 个已存在）" : "");
        }

        internal IReadOnlyList<MistakeBookItem> ListMistakes(string category)
        {
            return owner._mistakeBook.List(category);
        }

        internal Core.DictionaryEntry? LookupWord(string w)
        {
            return owner._dictionary.Lookup(w);
        }

        internal void LoadWord(string w)
        {
            owner.LoadWordAsync(w, true, true, null, false, false, true);
        }

        internal Task PlaySpeech(string w, EnglishAccent accent)
        {
            return owner.PlaySpeechAsync(w, accent, false);
        }

        internal bool RemoveMistake(string w, string category)
        {
            var removed = owner._mistakeBook.Remove(w, category);
            // The review buttons are refreshed after every removal attempt, whether or not
            // anything was removed.
            owner.UpdateContextReviewButtons();
            return removed;
        }

        internal void ShowSpellingQuiz(Window ownerWindow, IReadOnlyList<string> words)
        {
            // Candidates are drawn only from the "spelling" category; an empty pick means no quiz
            // dialog is shown at all.
            var picked = owner._mistakeBook.PickWeightedRandom(words, 0, "spelling");
            if (picked.Count == 0)
            {
                return;
            }

            StubbornFlashcards.Build(
                ownerWindow,
                picked,
                owner._dictionary,
                owner._onlineDictionary,
                FirstMnemonicText,
                null,
                null,
                null,
                false,
                "拼写错题 · 默写抽测",
                PlayWordSpeech,
                GetMnemonics,
                owner._mnemonics,
                owner._preferences,
                owner._spellingMistakes,
                owner._contextSentences,
                null,
                owner.MnemonicAccountKey,
                owner._mistakeBook,
                true).ShowDialog();
            // ShowDialog blocks until the quiz closes, and the quiz receives the mistake book, so
            // the buttons are refreshed afterwards to reflect any changes it made.
            owner.UpdateContextReviewButtons();
        }

        internal string? FirstMnemonicText(string word)
        {
            // Returns the first stored mnemonic's text, or null when the word has none.
            return owner._mnemonics.Get(word, owner.MnemonicAccountKey).FirstOrDefault()?.Text;
        }

        internal Task PlayWordSpeech(string w, EnglishAccent accent)
        {
            return owner.PlaySpeechAsync(w, accent, false);
        }

        internal IReadOnlyList<StoredMnemonic> GetMnemonics(string w)
        {
            return owner._mnemonics.Get(w, owner.MnemonicAccountKey);
        }
    }
}
