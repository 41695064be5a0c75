/*
 * Starts the desktop app in one of two modes chosen from the command-line arguments. With
 * --smoke-test it runs a headless check of the offline dictionary, related words, Chinese reverse
 * search and bundled mnemonics, plus optional online and dependency checks. It then writes the
 * gathered values to smoke-test.json and exits with code 0 or 1. Otherwise it holds a named mutex
 * so one instance runs per session. A later instance broadcasts the activation message and quits,
 * while the first installs an error handler and shows the main window.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

public partial class App : Application
{
    /// <summary>
    /// RegisterWindowMessage returns the same id for the same string in every process, so separate
    /// instances agree on these ids. The activation id is broadcast below when a second instance
    /// starts.
    /// </summary>
    internal static readonly int ActivateMessage = RegisterWindowMessage("MemoLex.Activate.v1");
    internal static readonly int MaintenanceExitMessage = RegisterWindowMessage("MemoLex.Maintenance.Exit.v1");
    /// <summary>
    /// Set only on the normal startup path, where the first instance holds it until Exit; it stays
    /// null in smoke-test mode.
    /// </summary>
    private Mutex? _instance;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string message);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--smoke-test"))
        {
            // The dependency probe's window is the only one; closing it must not end the run
            // before the report is written and the exit code set.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Keys set before a failure stay in the report, alongside ok and errorType.
            var result = new Dictionary<string, object?>();
            try
            {
                using var dictionary = new LocalDictionary();
                await dictionary.LoadAsync();
                result["wordCount"] = dictionary.Count;
                result["preferredDefinitionSource"] = dictionary.Lookup("apple")?.source;
                // Uses an uppercase spelling, and ok below requires this lookup to return a
                // translation.
                result["apple"] = dictionary.Lookup("APPLE")?.translation;
                result["serendipity"] = dictionary.Lookup("serendipity")?.translation;
                result["suggestions"] = dictionary.Suggest("serend", 8);
                result["missing"] = dictionary.Lookup("zzzzzzmemo_nonexistent") is null;

                using var related = new RelatedWords(dictionary);
                await related.LoadAsync();
                var relations = await related.LookupAsync("talkative");
                result["wordnetAvailable"] = related.Available;
                result["synonymCheck"] = relations.Synonyms.Any(item => item.Word == "loquacious");
                var phrases = (await related.LookupAsync("take")).Phrases;
                result["relatedPhraseCount"] = phrases.Count;
                result["relatedPhraseCheck"] = phrases.Any(item => item.Word == "take off" && item.Meaning.Contains("起飞"));

                using var chinese = new ChineseReverseSearch(dictionary);
                await chinese.LoadAsync();
                var chinesePage = await chinese.SearchAsync("快乐");
                result["chineseReverseCheck"] = chinesePage.Items.Any(item => item.Word == "happy")
                                          && chinesePage.Items.Any(item => item.Word == "cheerful");
                // Each Chinese search hit must carry exactly the translation the dictionary gives
                // for that word. All is true on an empty page, but the check above rules that out
                // for a passing run.
                result["chineseDefinitionCheck"] = chinesePage.Items.All(item =>
                    item.Meaning == dictionary.Lookup(item.Word)?.translation);

                // A fresh GUID-named folder under the temp directory gives each run its own file
                // path.
                var mnemonics = new MnemonicStore(Path.Combine(Path.GetTempPath(),
                    "MemoLex-smoke-" + Guid.NewGuid().ToString("N"), "unused.json"));
                await mnemonics.LoadAsync();
                using var fallbackTranslator = new TranslationClient();
                result["translationProvider"] = fallbackTranslator.PreferredProvider;
                result["localMnemonicCount"] = mnemonics.BundledCount;
                // 10613 is the smallest bundled count this check accepts, and each Get must also
                // find a note containing the given fragments.
                result["localMnemonicCheck"] = mnemonics.BundledCount >= 10613
                    && mnemonics.Get("taste").Any(note => note.Text.Contains("test") && note.Text.Contains("tasty"))
                    && mnemonics.Get("bitter").Any(note => note.Text.Contains("逼他"))
                    && mnemonics.Get("insight").Any(note => note.Text.Contains("sight") && note.Text.Contains("洞察力"));

                if (e.Args.Contains("--online"))
                {
                    // Online checks need a stored token. Without one, the throw lands in the
                    // catch, so the report shows ok false and errorType InvalidOperationException.
                    var tokens = new TokenStore();
                    if (!tokens.HasToken)
                        throw new InvalidOperationException("Online smoke test needs an account.");
                    using var client = new MaiMemoClient(tokens);
                    var word = await client.ResolveWordAsync("serendipity");
                    result["apiWord"] = word?.Spelling;
                    result["notepadCount"] = (await client.ListNotepadsAsync()).Count;
                    // noteCount is null when the word could not be resolved, so GetNotesAsync is
                    // only called with a resolved id.
                    result["noteCount"] = word is null ? null : (await client.GetNotesAsync(word.Id)).Count;
                }

                // Each cast key was assigned a bool above, so the casts hold. The online values do
                // not take part in ok.
                result["ok"] = dictionary.Count > 1000
                    && result["apple"] is not null
                    && (bool)result["missing"]!
                    && (bool)result["synonymCheck"]!
                    && (bool)result["relatedPhraseCheck"]!
                    && (bool)result["chineseReverseCheck"]!
                    && (bool)result["chineseDefinitionCheck"]!
                    && (bool)result["localMnemonicCheck"]!;
                if (e.Args.Contains("--dependencies"))
                {
                    var dependencies = await DependencyProbe.RunAsync();
                    result["dependencies"] = dependencies;
                    // Dependencies can only turn a passing run into a failing one, never the
                    // reverse.
                    result["ok"] = result["ok"] is true && dependencies["ok"] is true;
                }
            }
            catch (Exception ex)
            {
                result["ok"] = false;
                // Only the exception's type name is recorded, not its message.
                result["errorType"] = ex.GetType().Name;
            }
            File.WriteAllText(Path.Combine(ApplicationPaths.RuntimeDirectory, "smoke-test.json"),
                JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            // The exit code is 0 only when ok is exactly true, and the catch guarantees the key
            // exists.
            Shutdown(result.GetValueOrDefault("ok") is true ? 0 : 1);
            return;
        }
        // initiallyOwned is true, and isFirst reports whether this call created the mutex. The
        // Local prefix scopes the name to the current user session.
        _instance = new Mutex(true, @"Local\MemoLex.Desktop.v1", out var isFirst);
        if (!isFirst)
        {
            // 0xffff is HWND_BROADCAST, so every top-level window receives the activation message.
            // This instance then exits without showing a window.
            PostMessage(new IntPtr(0xffff), ActivateMessage, IntPtr.Zero, IntPtr.Zero);
            Shutdown();
            return;
        }
        // Registered only on the first-instance path, where this thread owns the mutex, so
        // ReleaseMutex runs on the owning thread.
        Exit += (_, _) => { _instance.ReleaseMutex(); _instance.Dispose(); };
        // Setting Handled keeps the app running after any UI-thread exception, once the warning
        // box has been shown.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show("操作未完成，请重试。若网络不可用，仍可使用离线词典。", "墨墨搜词",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };
        // The flag passed to MainWindow is true unless --offline was given.
        MainWindow = new MainWindow(!e.Args.Contains("--offline"));
        MainWindow.Show();
    }
}
