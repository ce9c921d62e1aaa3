using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The rules that the rounds rest on: question order, voice lines, the question bank
public class RulesTests
{
    [Fact]
    public void QuestionsComeInAShuffledOrderWithoutRepeatsThenReshuffle()
    {
        // Nine questions must come out as every index 0 to 8 exactly once, and the order is sorted
        // before the check so any shuffle passes.
        QuestionManager.InitializeRemoteQuestions(9);
        var order = Enumerable.Range(0, 9).Select(_ => QuestionManager.GetNextQuestionIndex()).ToList();
        Assert.Equal(Enumerable.Range(0, 9), order.OrderBy(i => i));
        // Once all nine are drawn, HasQuestions is false, but the next draw still returns an index
        // in range because it starts a new shuffle.
        Assert.False(QuestionManager.HasQuestions());
        Assert.InRange(QuestionManager.GetNextQuestionIndex(), 0, 8);

        // After Reset there is no bank left, and a draw returns -1.
        QuestionManager.Reset();
        Assert.Equal(-1, QuestionManager.GetNextQuestionIndex());
    }

    [Fact]
    public void VoicePlayerRepeatsNoLineUntilAllWerePlayed()
    {
        using var game = new GameHarness(withServer: false);
        VoicePlayer voice = new GameObject("Voice").AddComponent<VoicePlayer>();
        AudioClip[] clips = Enumerable.Range(1, 3).Select(i => AudioClip.Create("voice" + i, 4410, 1, 44100, false)).ToArray();
        // The private field lastClip is read by reflection, so renaming it breaks this test.
        FieldInfo lastClip = typeof(VoicePlayer).GetField("lastClip", BindingFlags.NonPublic | BindingFlags.Instance);

        var played = Enumerable.Range(0, 9).Select(_ =>
        {
            game.RunCoroutine(voice.PlayRandom(clips), voice);
            return (AudioClip)lastClip.GetValue(voice);
        }).ToList();

        // With three clips, each aligned block of three plays must hold all three, so no line
        // repeats before every line was played.
        for (int block = 0; block < 9; block += 3)
            Assert.Equal(3, played.Skip(block).Take(3).Distinct().Count());
    }

    [Fact]
    public void TheQuestionBankReadsEscapedTextAndReportsAMissingFile()
    {
        using var game = new GameHarness(withServer: false);
        string file = Path.Combine(Path.GetTempPath(), $"questions-{Guid.NewGuid()}.json");
        File.WriteAllText(file, "{ \"questions\": [ { \"id\": 4, \"questionText\": \"Что значит \\\"факт\\\"?\", \"correctAnswer\": \"Правда\", \"hint\": \"\", \"questionVoice\": \"\", \"answerVoice\": \"\" },"
            + " { \"id\": 5, \"questionText\": \"Второй, вопрос\", \"correctAnswer\": \"\\u0414\\u0430, C:\\\\new\" } ] }");
        try
        {
            var bank = ScriptableObject.CreateInstance<RemoteQuestionBank>();
            // A file URI lets the bank load through its URL path without a network.
            bank.questionsUrl = new Uri(file).AbsoluteUri;
            Assert.True(Load(game, bank));
            Assert.Equal(2, bank.Count);
            Assert.Equal((4, "Что значит \"факт\"?", "Правда"), (bank.GetQuestion(0).id, bank.GetQuestion(0).questionText, bank.GetQuestion(0).correctAnswer));
            Assert.Equal(("Второй, вопрос", "Да, C:\\new"), (bank.GetQuestion(1).questionText, bank.GetQuestion(1).correctAnswer));

            var missing = ScriptableObject.CreateInstance<RemoteQuestionBank>();
            missing.questionsUrl = new Uri(file + ".missing").AbsoluteUri;
            Assert.False(Load(game, missing));
            // A failed load returns false and also puts the error on screen.
            Assert.Contains("❌ Ошибка загрузки вопросов", game.Screen);
        }
        finally
        {
            // This runs even when an assert fails, so no temp file is left behind.
            File.Delete(file);
        }
    }

    private static bool Load(GameHarness game, RemoteQuestionBank bank)
    {
        bool loaded = false;
        // This relies on RunCoroutine running the load to the end, so loaded is set before it is
        // returned.
        game.RunCoroutine(bank.LoadQuestions(ok => loaded = ok));
        return loaded;
    }
}
