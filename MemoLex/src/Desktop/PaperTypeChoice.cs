namespace MemoLex.Desktop;

/// <summary>
/// One entry of the exam-paper filter above the example sentences. Value is the paper type sent
/// with an example search and kept in Preferences.ExamplePaperType; the combo box shows the label.
/// </summary>
internal sealed class PaperTypeChoice
{
    /// <summary>
    /// "ALL" comes first and is the fallback; the others are the papers an exam tag of a word can
    /// open, so every paper type a tag names is found here.
    /// </summary>
    internal static IReadOnlyList<PaperTypeChoice> All { get; } = new PaperTypeChoice[]
    {
        new("ALL", "全部真题"),
        new("CET4", "四级"),
        new("CET6", "六级"),
        new("POSTGRADUATE", "考研"),
        new("COLLEGE_ENTRANCE_EXAM", "高考"),
    };

    private readonly string _label;

    private PaperTypeChoice(string value, string label)
    {
        Value = value;
        _label = label;
    }

    internal string Value { get; }

    public override string ToString() => _label;
}
