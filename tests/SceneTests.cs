using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The scenes as the start builds them, each job run from its scene's start
public class LobbyTests
{
    [Fact]
    public void RoomIsCreatedPlayersAreListedAndIntroStartsTheGame()
    {
        using var game = new GameHarness();
        game.Load("Lobby");
        game.WaitForScreen("HostMessageText: Ожидание подключения игроков...");
        string room = LobbyData.RoomCode;
        Assert.Contains("RoomCodeText: Код комнаты: " + room, game.Screen);
        // A fresh room is written with game_state "lobby".
        Assert.Equal("lobby", (string)game.Rows("rooms", "id=eq." + room)[0]["game_state"]);

        // The list follows join order, and only the host is tagged.
        game.Join(room, "p1", "Аня", host: true);
        game.Join(room, "p2", "Борис");
        game.WaitForScreen("PlayerListText: 1. Аня [ХОСТ] | 2. Борис");
        game.WaitForScreen("HostMessageText: Хост: Аня (нажмет старт на телефоне)");

        // The scene follows game_state from the server, so patching it to intro moves the screen
        // to Intro.
        game.Patch("rooms", "id=eq." + room, "{\"game_state\":\"intro\"}");
        game.WaitForScene("Intro", 10f);
    }

    [Fact]
    public void ResetButtonMakesANewRoomButNotTwiceWithinThreeSeconds()
    {
        using var game = new GameHarness();
        game.Load("Lobby");
        game.WaitForScreen("Ожидание подключения игроков...");
        string first = LobbyData.RoomCode;
        // Until the menu is open the reset button is not interactable, so a click does nothing.
        Assert.False(EngineHost.Click("ResetButton"));

        EngineHost.PressKey(KeyCode.DownArrow);
        game.RunFor(0.2f);
        Assert.True(EngineHost.Click("ResetButton"));
        // The reset must leave exactly one room, and its id must differ from the old one.
        game.RunUntil(() => game.Rows("rooms").Count == 1 && (string)game.Rows("rooms")[0]["id"] != first, 10f, "новая комната");
        Assert.Equal((string)game.Rows("rooms")[0]["id"], LobbyData.RoomCode);

        // A second click within three seconds is accepted by the button but refused by the lobby
        // with a wait message.
        Assert.True(EngineHost.Click("ResetButton"));
        Assert.Equal("⏳ Подождите 3 сек...", game.Text("HostMessageText"));
    }

    [Fact]
    public void WithoutTheServerTheRoomIsNotCreated()
    {
        using var game = new GameHarness(withServer: false);
        game.Load("Lobby");
        // Without a server the room creation must end in the error message, and the long timeout
        // leaves time for the request to fail.
        game.WaitForScreen("HostMessageText: ❌ Ошибка создания комнаты", 20f);
    }

    [Fact]
    public void MenuShowsOnDownArrowHidesOnUpArrowOrEscapeAndTheLogoPulses()
    {
        using var game = new GameHarness();
        game.Load("Lobby");
        game.RunFor(0.2f);
        NavigationController navigation = EngineHost.FindAll<NavigationController>().Single();
        var button = navigation.firstButton;

        foreach (KeyCode hide in new[] { KeyCode.UpArrow, KeyCode.Escape })
        {
            EngineHost.PressKey(KeyCode.DownArrow);
            game.RunFor(0.3f);
            Assert.True(navigation.menuPanel.activeSelf && button.interactable);
            // Opening the menu selects its first button so keys can drive it.
            Assert.Equal(button.gameObject, EventSystem.current.currentSelectedGameObject);

            EngineHost.PressKey(hide);
            game.RunFor(0.1f);
            Assert.False(navigation.menuPanel.activeSelf || button.interactable);
            // Hiding the menu also clears the selection.
            Assert.Null(EventSystem.current.currentSelectedGameObject);
        }

        PulsLogo logo = EngineHost.FindAll<PulsLogo>().Single();
        // Eighty samples of 0.05 s cover about four seconds of pulsing.
        var scales = Enumerable.Range(0, 80).Select(_ => { game.RunFor(0.05f); return logo.transform.localScale.x; }).ToList();
        Assert.All(scales, s => Assert.InRange(s, logo.minScale - 1e-4f, logo.maxScale + 1e-4f));
        // A swing wider than half the range shows the scale really moves, not just stays within
        // bounds.
        Assert.True(scales.Max() - scales.Min() > (logo.maxScale - logo.minScale) / 2);

        // Unity's overloaded == reports a destroyed material as null, while Assert.Null checks the
        // C# reference and would not.
        Material glow = logo.logoText.fontMaterial;
        EngineHost.LoadFirstScene("Lobby");
        game.RunFor(0.1f);
        Assert.True(glow == null, "материал свечения уничтожен вместе с логотипом");
    }
}

public class IntroTests
{
    private static GameHarness InRoom()
    {
        var game = new GameHarness();
        // RoomCode is set before the scene loads, because the scene reads it on start.
        LobbyData.RoomCode = "ROOM";
        game.Post("rooms", "{\"id\":\"ROOM\",\"game_state\":\"intro\"}");
        game.Join("ROOM", "p1", "Аня", host: true);
        game.Join("ROOM", "p2", "Борис");
        return game;
    }

    [Fact]
    public void ABadgeForEachPlayerWithTheCrownOnTheHostsThenTheRoundAnnouncement()
    {
        using var game = InRoom();
        game.Load("Intro");
        Transform container = EngineHost.Find("PlayersContainer").transform;
        game.RunUntil(() => container.childCount == 2, 10f, "значки игроков");

        var badges = container.Cast<Transform>().Select(b => (b.Find("NameText").GetComponent<TMPro.TMP_Text>().text, b.Find("CrownIcon").gameObject.activeSelf));
        // Badges follow join order, and the crown shows only on the host.
        Assert.Equal(new[] { ("Аня", true), ("Борис", false) }, badges);
        game.WaitForScene("RoundAnnouncement", 10f);
    }

    [Fact]
    public void Round1_1SkipsAhead()
    {
        using var game = InRoom();
        game.Load("Intro");
        game.RunFor(0.2f);
        // A state of round1_1 skips the rest of the intro and goes straight to the announcement.
        game.Patch("rooms", "id=eq.ROOM", "{\"game_state\":\"round1_1\"}");
        game.WaitForScene("RoundAnnouncement", 3f);
    }
}

public class RoundAnnouncementTests
{
    [Fact]
    public void ShowsTheRoundAndItsPointsThenGoesToTheGameRound()
    {
        using var game = new GameHarness();
        LobbyData.CurrentRound = 2;
        game.Load("RoundAnnouncement");
        game.RunFor(0.1f);
        // Round 2 gives 30 points for the correct answer and 20 for a lie.
        Assert.Equal(("РАУНД 2", "За ПРАВИЛЬНЫЙ ответ +30 очков", "За ЛОЖЬ +20 очков"),
            (game.Text("RoundNumberText"), game.Text("CorrectAnswerText"), game.Text("FakeAnswerText")));
        game.WaitForScene("GameRound", 10f);
    }
}

public class ResetTabTests
{
    [Fact]
    public void DownArrowReturnReturnDeletesTheRoomAndGoesBackToTheLobby()
    {
        using var game = new GameHarness();
        LobbyData.RoomCode = "ROOM";
        game.Post("rooms", "{\"id\":\"ROOM\",\"game_state\":\"round1_1\"}");
        game.Join("ROOM", "p1", "Аня", host: true);
        game.Load("GameRound");
        // Waiting for loaded questions makes the later check for zero mean that the reset cleared
        // them.
        game.RunUntil(() => QuestionManager.GetTotalQuestions() > 0, 10f, "вопросы");

        EngineHost.PressKey(KeyCode.DownArrow);
        // 0.7 s gives the tab time to slide in and take the selection.
        game.RunFor(0.7f);
        Assert.Equal("ResetTab", EventSystem.current.currentSelectedGameObject.name);
        // Return ловят и кнопка (Submit), и сама вкладка: одно нажатие — одно действие, первое только показывает
        EngineHost.PressKey(KeyCode.Return);
        game.RunFor(0.1f);
        // After the first Return the room must still exist.
        Assert.NotEmpty(game.Rows("rooms", "id=eq.ROOM"));
        EngineHost.PressKey(KeyCode.Return);
        game.WaitForScene("Lobby", 10f);

        Assert.Empty(game.Rows("rooms", "id=eq.ROOM"));
        Assert.Equal(0, QuestionManager.GetTotalQuestions());
    }

    [Fact]
    public void TheTabShowsOnTheKeySetForIt()
    {
        using var game = new GameHarness(withServer: false);
        game.Load("RoundAnnouncement");
        // toggleKey is read on each press, so changing it after load takes effect at once.
        EngineHost.FindAll<ResetButtonController>().Single().toggleKey = KeyCode.Space;
        EngineHost.PressKey(KeyCode.Space);
        game.RunFor(0.7f);
        Assert.Equal("ResetTab", EventSystem.current.currentSelectedGameObject?.name);
    }

    [Fact]
    public void AResetAsTheSceneFadesOutStillEndsInTheLobbyAndASceneAskedForAsItFadesInFollows()
    {
        using var game = new GameHarness();
        LobbyData.RoomCode = "ROOM";
        game.Post("rooms", "{\"id\":\"ROOM\",\"game_state\":\"round1_1\"}");
        game.Load("RoundAnnouncement");
        EngineHost.PressKey(KeyCode.DownArrow);
        game.RunFor(0.7f);
        EngineHost.PressKey(KeyCode.Return);
        // The reset lands after the fade toward GameRound has begun.
        game.RunUntil(() => FadeTransition.Instance.fadeGroup.alpha > 0f, 10f, "затемнение перед GameRound");
        EngineHost.PressKey(KeyCode.Return);
        game.WaitForScene("Lobby", 10f);
        Assert.Empty(game.Rows("rooms", "id=eq.ROOM"));
        // The lobby wins, so GameRound is never shown.
        Assert.DoesNotContain("СЦЕНА: GameRound", game.Screen);

        // The lobby is reached while the screen is still dark, and a scene asked for now must
        // still load.
        Assert.True(FadeTransition.Instance.fadeGroup.alpha > 0f);
        FadeTransition.Instance.FadeToScene("Intro");
        game.WaitForScene("Intro", 10f);
    }
}

public class TestModeTests
{
    [Theory]
    [InlineData("Intro", "NameText: Игрок4", "RoundAnnouncement")]
    [InlineData("Scoreboard", "RoundTitleText: ИТОГИ РАУНДА (ТЕСТ)", "RoundAnnouncement")]
    [InlineData("Winner", "WinnerScoreText: 450", "Lobby")]
    [InlineData("GameRound", "AuthorBadgeText: ПРАВДА!", null)]
    public void EachSceneRunsAloneOnMadeUpPlayers(string scene, string shown, string next)
    {
        using var game = new GameHarness();
        game.Load(scene, testMode: true);
        game.WaitForScreen(shown, 150f);
        // GameRound has no next scene to wait for.
        if (next != null) game.WaitForScene(next, 70f);
        Assert.DoesNotContain("[Exception]", game.Screen);
    }

    [Fact]
    public void GameRoundShowsEachMadeUpAnswerOnce()
    {
        using var game = new GameHarness();
        game.Load("GameRound", testMode: true);
        game.WaitForScreen("StatusText: ГОЛОСУЙТЕ!", 150f);
        // Five made-up answers must give exactly five cards, none shown twice.
        Assert.Equal(5, EngineHost.Find("AnswersContainer").transform.childCount);
    }

    [Fact]
    public void SceneTestGoesOnToTheGameRound()
    {
        using var game = new GameHarness(withServer: false);
        game.Load("SceneTest");
        // SceneTest needs no server and hands off within a second.
        game.WaitForScene("GameRound", 1f);
    }
}
