using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

// Whole rounds played from the phones' side, through the Scoreboard or the Winner
public class GameRoundTests
{
    private const string Room = "ROOM";
    private static readonly (string id, string name)[] Players = { ("p1", "Аня"), ("p2", "Борис"), ("p3", "Вера") };

    private static GameHarness InRoom(int round, int[] scores, Func<HttpListenerRequest, bool> failOnce = null)
    {
        var game = new GameHarness(failOnce: failOnce);
        LobbyData.RoomCode = Room;
        LobbyData.CurrentRound = round;
        game.Post("rooms", "{\"id\":\"ROOM\",\"game_state\":\"round1_1\"}");
        for (int i = 0; i < Players.Length; i++)
            game.Post("players", $"{{\"id\":\"{Players[i].id}\",\"room_id\":\"ROOM\",\"name\":\"{Players[i].name}\",\"is_host\":{(i == 0 ? "true" : "false")},\"score\":{scores[i]}}}");
        return game;
    }

    /// <summary>Waits for the sub-round's question, answers from each phone, waits for the vote and votes.</summary>
    private static int PlaySubRound(GameHarness game, int round, int sub, string[] answers, string[] votes)
    {
        game.RunUntil(() => game.Rows("rounds", "room_id=eq.ROOM").Count == sub && game.Text("QuestionText") != "", 60f, "вопрос " + sub);
        Assert.Equal($"round{round}_{sub}", (string)game.Rows("rooms", "id=eq.ROOM")[0]["game_state"]);
        JsonNode question = JsonNode.Parse(File.ReadAllText(Path.Combine(Program.FindDataDir(), "questions.json")))["questions"].AsArray()
            .Single(q => (string)q["questionText"] == game.Text("QuestionText"));
        int roundId = game.CurrentRoundId(Room);
        Assert.Equal(sub, (int)game.Rows("rounds", "id=eq." + roundId)[0]["sub_round_number"]);

        for (int i = 0; i < Players.Length; i++)
            game.Answer(roundId, Players[i].id, Players[i].name, answers[i] ?? (string)question["correctAnswer"]);
        // все ответили — голосование не ждёт конца таймера ответов (60 с)
        game.RunUntil(() => CountOf(game.Screen, "StatusText: ГОЛОСУЙТЕ!") == sub, 45f, "голосование " + sub);
        var cards = EngineHost.Find("AnswersContainer").transform.Cast<Transform>()
            .Select(c => c.Find("AnswerText").GetComponent<TMPro.TMP_Text>().text).OrderBy(t => t);
        var expected = answers.Where(a => a != null).GroupBy(a => a.ToLower().Trim()).Select(g => g.First().ToUpper())
            .Append(((string)question["correctAnswer"]).ToUpper()).OrderBy(t => t);
        Assert.Equal(expected, cards);

        for (int i = 0; i < Players.Length; i++)
            game.Vote(roundId, Players[i].id, Players[i].name, votes[i]);
        return roundId;
    }

    private static int CountOf(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    private static int[] Scores(GameHarness game) => Players.Select(p => game.Score(p.id)).ToArray();

    [Fact]
    public void Round1PlayedFromThePhonesScoresAndGoesToTheScoreboard()
    {
        using var game = InRoom(1, new[] { 0, 0, 0 });
        game.Load("GameRound");

        // Аня угадывает правду, Борис и Вера голосуют за ложь Ани
        int roundId = PlaySubRound(game, 1, 1, new[] { "Сто дней", "Двести дней", "Год" }, new[] { "correct", "p1", "p1" });
        game.RunUntil(() => game.Rows("answers", "round_id=eq." + roundId).Count(a => a["is_correct"] != null) == 3, 30f, "ответы сохранены");
        game.WaitForScreen("AuthorBadgeText: Аня ВРЕТ");
        Assert.Contains("VoterText: Борис", game.Screen);
        Assert.Contains("VoterText: Вера", game.Screen);
        game.WaitForScreen("AuthorBadgeText: ПРАВДА!");
        game.RunUntil(() => Scores(game)[0] == 40, 30f, "очки");
        Assert.Equal(new[] { 40, 0, 0 }, Scores(game));

        // одинаковая ложь Бориса и Веры — одна карточка, очки обоим авторам
        PlaySubRound(game, 1, 2, new[] { "Марс", "Луна", "луна " }, new[] { "p2", "correct", "correct" });
        game.WaitForScreen("AuthorBadgeText: Борис, Вера ВРЕТ");
        game.RunUntil(() => Scores(game)[2] == 30, 40f, "очки");
        Assert.Equal(new[] { 40, 30, 30 }, Scores(game));

        // Аня пишет правду: её карточки нет, но она ответила
        PlaySubRound(game, 1, 3, new[] { null, "Икс", "Игрек" }, new[] { "correct", "correct", "correct" });
        game.WaitForScene("Scoreboard", 60f);
        Assert.Equal(new[] { 60, 50, 50 }, Scores(game));

        JsonNode stats = Assert.Single(game.Rows("round_stats", "room_id=eq.ROOM"));
        Assert.Equal(1, (int)stats["round_number"]);
        Assert.Equal(new[] { ("Аня", 60, 60, "Сто дней"), ("Борис", 50, 50, "Луна"), ("Вера", 50, 50, "Год") },
            stats["player_data"].AsArray().Select(p => ((string)p["name"], (int)p["round_score"], (int)p["total_score"], (string)p["best_lie"])));
    }

    [Fact]
    public void AScoreThatFailsToLoadIsReadAgainNotReplacedByTheNewPoints()
    {
        // первое чтение счёта Ани игрой (с ключом apikey) отвечает ошибкой
        using var game = InRoom(1, new[] { 100, 0, 0 }, r => r.HttpMethod == "GET" && r.Headers["apikey"] != null && r.Url.Query.EndsWith("id=eq.p1"));
        game.Load("GameRound");
        PlaySubRound(game, 1, 1, new[] { "Сто дней", "Двести дней", "Год" }, new[] { "correct", "p1", "p1" });
        game.RunUntil(() => game.Score("p1") == 140, 30f, "очки Ани: 100 + 20 + 2 × 10");
        Assert.Contains("Ошибка получения игрока (попытка 1)", game.Screen);
    }

    [Fact]
    public void ASubRoundWhoseIdFailsToComeBackFindsItAndNotThePreviousOne()
    {
        // второй вопрос раунда сохранён, но игра получает ошибку вместо его id
        int roundPosts = 0;
        using var game = InRoom(1, new[] { 0, 0, 0 }, r => r.HttpMethod == "POST" && r.Url.AbsolutePath.EndsWith("/rounds") && ++roundPosts == 2);
        game.Load("GameRound");
        PlaySubRound(game, 1, 1, new[] { "Сто дней", "Двести дней", "Год" }, new[] { "correct", "correct", "correct" });
        int roundId = PlaySubRound(game, 1, 2, new[] { "Марс", "Луна", "Земля" }, new[] { "correct", "correct", "correct" });
        game.RunUntil(() => game.Rows("answers", "round_id=eq." + roundId).Count(a => a["is_correct"] != null) == 3, 30f, "ответы сохранены");
        game.RunUntil(() => Scores(game)[2] == 40, 40f, "очки за голоса второго вопроса");
        Assert.Equal(new[] { 40, 40, 40 }, Scores(game));
    }

    [Fact]
    public void AfterRound3TheWinnerIsShownGameStatsSavedAndTheLobbyFollows()
    {
        using var game = InRoom(3, new[] { 60, 50, 50 });
        game.Post("round_stats", "{\"room_id\":\"ROOM\",\"round_number\":1,\"player_data\":[{\"name\":\"Аня\",\"best_lie\":\"Сто дней\",\"lie_votes\":2,\"total_score\":20},{\"name\":\"Вера\",\"best_lie\":\"Год\",\"lie_votes\":1,\"total_score\":10}]}");
        game.Post("round_stats", "{\"room_id\":\"ROOM\",\"round_number\":2,\"player_data\":[{\"name\":\"Аня\",\"best_lie\":\"Марс\",\"lie_votes\":0,\"total_score\":60},{\"name\":\"Борис\",\"best_lie\":\"Луна\",\"lie_votes\":1,\"total_score\":50},{\"name\":\"Вера\",\"best_lie\":\"Год\",\"lie_votes\":0,\"total_score\":50}]}");
        game.Load("GameRound");

        // раунд 3: +40 за правду, +30 за каждый голос за ложь
        for (int sub = 1; sub <= 3; sub++)
            PlaySubRound(game, 3, sub, new[] { "Ложь Ани " + sub, "Ложь Бориса " + sub, "Ложь Веры " + sub }, new[] { "p2", "correct", "p2" });
        game.WaitForScene("Winner", 90f);
        Assert.Equal(new[] { 60, 350, 50 }, Scores(game));

        game.WaitForScreen("WinnerScoreText: 350", 20f);
        Assert.Equal("Борис", game.Text("WinnerNameText"));
        Assert.Contains("PlayerName: Аня\nPlayerScore: 60\nPlayerName: Вера\nPlayerScore: 50", game.Screen.Replace("\r", ""));
        game.WaitForScreen("AnswerText: \"Сто дней\"\nAuthorText: Аня\nAnswerText: \"Ложь Бориса 1\"\nAuthorText: Борис", 20f);

        JsonNode final = Assert.Single(game.Rows("game_stats"));
        Assert.Equal(("Борис", 350), ((string)final["winnerName"], (int)final["winnerScore"]));
        game.WaitForScene("Lobby", 70f);
    }

    [Fact]
    public void ScoreboardAndWinnerShowTheLatestRoundsTotalsNotTheirSum()
    {
        using var game = InRoom(2, new[] { 80, 30, 60 });
        game.Post("round_stats", "{\"room_id\":\"ROOM\",\"round_number\":1,\"player_data\":[{\"name\":\"Аня\",\"best_lie\":\"Сто дней\",\"lie_votes\":2,\"total_score\":30},{\"name\":\"Борис\",\"best_lie\":\"(нет ответа)\",\"lie_votes\":0,\"total_score\":0},{\"name\":\"Вера\",\"best_lie\":\"Год\",\"lie_votes\":1,\"total_score\":20}]}");
        game.Post("round_stats", "{\"room_id\":\"ROOM\",\"round_number\":2,\"player_data\":[{\"name\":\"Аня\",\"best_lie\":\"Марс\",\"lie_votes\":0,\"total_score\":80},{\"name\":\"Борис\",\"best_lie\":\"Луна\",\"lie_votes\":1,\"total_score\":30},{\"name\":\"Вера\",\"best_lie\":\"Год\",\"lie_votes\":0,\"total_score\":60}]}");
        game.Load("Scoreboard");
        RectTransform light = (RectTransform)EngineHost.Find("LightSpot").transform;
        Vector2 lightStart = light.anchoredPosition;

        game.WaitForScreen("ScoreText", 20f);
        game.RunFor(1f);
        Sprite spot = light.GetComponent<UnityEngine.UI.Image>().sprite;
        var rows = EngineHost.Find("PlayersContainer").transform.Cast<Transform>().Select(r =>
            (r.Find("NameText").GetComponent<TMPro.TMP_Text>().text, r.Find("ScoreText").GetComponent<TMPro.TMP_Text>().text, r.GetComponentsInChildren<TMPro.TMP_Text>().Single(t => t.name == "LieText").text));
        Assert.Equal(new[] { ("Аня", "80", "\"Сто дней\""), ("Вера", "60", "\"Год\""), ("Борис", "30", "\"Луна\"") }, rows);
        Assert.NotEqual(lightStart, light.anchoredPosition);

        game.WaitForScene("RoundAnnouncement", 60f);
        game.RunFor(0.1f);
        Assert.Equal("РАУНД 3", game.Text("RoundNumberText"));
        Assert.True(spot.texture == null && spot == null, "текстура и спрайт пятна уничтожены вместе со сценой");

        EngineHost.LoadFirstScene("Winner");
        game.WaitForScreen("WinnerScoreText", 20f);
        Assert.Equal(("Аня", "80"), (game.Text("WinnerNameText"), game.Text("WinnerScoreText")));
        Assert.Contains("PlayerName: Вера\nPlayerScore: 60\nPlayerName: Борис\nPlayerScore: 30", game.Screen.Replace("\r", ""));
    }
}
