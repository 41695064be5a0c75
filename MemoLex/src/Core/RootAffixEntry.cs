namespace MemoLex.Core;

/// <summary>One concrete example that shows how a building block changes meaning.</summary>
public sealed record RootAffixExample(string Word, string Formula, string Meaning);

/// <summary>One bite-sized interactive explanation block for the Root &amp; Affix guide.</summary>
public sealed record RootAffixLesson(
    string Id,
    string StepTag,
    string Title,
    string Summary,
    IReadOnlyList<string> Points,
    IReadOnlyList<RootAffixExample> Demos);

/// <summary>One beginner-facing root / prefix / suffix explanation card.</summary>
public sealed record RootAffixEntry(
    string Id,
    string Category,
    string Group,
    string Form,
    string PrimaryKey,
    IReadOnlyList<string> Variants,
    string Role,
    string Meaning,
    string BeginnerTip,
    bool IsStarter,
    IReadOnlyList<RootAffixExample> Examples);

/// <summary>UI-ready question card for the Root &amp; Affix drill surface.</summary>
public sealed record RootAffixQuizQuestion(
    string Prompt,
    string Answer,
    string FamilyKey,
    IReadOnlyList<string> Options,
    int CorrectIndex,
    string Explanation,
    IReadOnlyList<string> FamilyWords);

/// <summary>
/// Filtered guide-row view-model consumed by the Root &amp; Affix overlay.
/// </summary>
public sealed record RootAffixGuideItemView(
    RootAffixEntry Entry,
    int FamilyCount,
    IReadOnlyList<MorphemeFamilyMember> FamilyPreview,
    bool CanPractice);
