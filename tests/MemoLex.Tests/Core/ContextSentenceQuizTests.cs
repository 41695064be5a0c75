/*
 * Builds fill-in-the-blank questions from a three-item deck, using the shipped dictionary and
 * related-word data, with mnemonics kept in a temporary folder. The test checks which items yield
 * a question and how the blank and the answer form come from the sentence. It also checks that
 * each question offers four distinct labelled options with exactly one correct.
 */
using MemoLex.Core;

namespace MemoLex.Tests.Core;

public class ContextSentenceQuizTests(ShippedData data) : IClassFixture<ShippedData>
{
    [Fact]
    public async Task EachSentenceHidesItsWordAmongFourDistinctShuffledChoices()
    {
        using var temp = new TempFolder();
        var mnemonics = new MnemonicStore(temp.File("u.json"), temp.File("b.json"));
        ContextSentenceItem[] deck =
        [
            new("1", "predict", "Experts predicted a long winter.", "专家预测冬天会很长。"),
            new("2", "taste", "There is no accounting for taste."),
            new("3", "apple", "This sentence never names the fruit."),
        ];

        // Item 3 yields no question because its sentence never contains its word. Item 1's blank
        // replaces the inflected form predicted, which becomes the displayed answer.
        var questions = await ContextSentenceQuiz.BuildQuestionsAsync(deck, data.Dictionary, data.Related, mnemonics, null);

        Assert.Equal(["1", "2"], questions.Select(q => q.ItemId));
        var predict = questions[0];
        Assert.Equal(("Experts ______ a long winter.", "predicted"), (predict.BlankedSentence, predict.AnswerDisplay));
        Assert.Contains("预测", predict.AnswerMeaning);
        foreach (var question in questions)
        {
            Assert.Equal(["A", "B", "C", "D"], question.Options.Select(o => o.Label));
            Assert.Equal(4, question.Options.Select(o => o.DisplayText).Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.Equal(4, question.Options.Select(o => o.BaseWord).Distinct(StringComparer.OrdinalIgnoreCase).Count());
            var answer = Assert.Single(question.Options, o => o.IsCorrect);
            Assert.Equal((question.AnswerDisplay, question.Word), (answer.DisplayText, answer.BaseWord));
            // The answer form must be gone from the blanked sentence, compared without regard to
            // case.
            Assert.DoesNotContain(question.AnswerDisplay, question.BlankedSentence, StringComparison.OrdinalIgnoreCase);
        }
        // predict has no look-alikes here, so the other deck words fill in, in the answer's form
        // when the dictionary lists it (taste: tasted; apple has no past tense).
        Assert.Contains(predict.Options, o => (o.DisplayText, o.BaseWord, o.DistractorKind) == ("tasted", "taste", "收藏词"));
        Assert.Contains(predict.Options, o => o.DisplayText == "apple");
    }
}
