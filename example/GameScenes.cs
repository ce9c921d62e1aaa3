// The scenes as Unity would load them: the persistent objects of the bootstrap scene, then a builder for each scene
// that makes its Canvas, its manager and just the objects and prefab templates that the manager's fields name.
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Boot has to run before any scene is built. The builders read voiceBank and questionBank, and
/// GameRound also reads SupabaseClient.Instance, and all of these are set up in Boot.
/// </summary>
public static class GameScenes
{
    /// <summary>
    /// Program falls back to this address when SUPABASE_URL is unset or empty. It matches the
    /// default of SupabaseClient.supabaseUrl.
    /// </summary>
    public const string DefaultSupabaseUrl = "http://127.0.0.1:54321";

    /// <summary>
    /// Boot makes one instance of each bank, and every scene manager that takes a bank gets that
    /// same instance. GameRound, Scoreboard and Winner use voiceBank; only GameRound uses
    /// questionBank.
    /// </summary>
    private static VoiceBank voiceBank;
    private static RemoteQuestionBank questionBank;

    /// <summary>Makes the objects kept across scenes and registers every scene's builder.</summary>
    public static void Boot(string supabaseUrl, string supabaseKey, string dataDir)
    {
        // A null parent puts SupabaseClient at the root. The URL and key are set while its object
        // is still inactive (see Manager), so they are in place before its Awake runs.
        Manager<SupabaseClient>("SupabaseClient", null, c =>
        {
            c.supabaseUrl = supabaseUrl;
            c.supabaseKey = supabaseKey;
        });
        // The fade has its own root Canvas, apart from each scene's Canvas. The CanvasGroup on its
        // FadeOverlay child is what FadeTransition fades.
        GameObject fade = Make("FadeTransition", null, typeof(Canvas));
        GameObject overlay = Make("FadeOverlay", fade.transform, typeof(Image), typeof(CanvasGroup));
        Manager<FadeTransition>("FadeTransition", fade.transform, f => f.fadeGroup = overlay.GetComponent<CanvasGroup>());

        voiceBank = ScriptableObject.CreateInstance<VoiceBank>();
        // Reflection finds every AudioClip[] field of VoiceBank. Each one gets a one-element array
        // holding a 1-second Blank clip named after the field, so a new clip-array field is filled
        // without any change here.
        foreach (var field in typeof(VoiceBank).GetFields().Where(f => f.FieldType == typeof(AudioClip[])))
            field.SetValue(voiceBank, new[] { Blank(field.Name, 1f) });

        questionBank = ScriptableObject.CreateInstance<RemoteQuestionBank>();
        questionBank.questionsUrl = new Uri(Path.Combine(dataDir, "questions.json")).AbsoluteUri;
        // The slash is added before the conversion, so the URL ends in audio/ and a file name can
        // follow it directly.
        questionBank.audioBaseUrl = new Uri(Path.Combine(dataDir, "audio") + "/").AbsoluteUri;

        // These calls only register builders. Nothing is built until EngineHost loads a scene by
        // name, and registering a name again replaces the earlier builder.
        EngineHost.RegisterScene("Lobby", BuildLobby);
        EngineHost.RegisterScene("Intro", BuildIntro);
        EngineHost.RegisterScene("RoundAnnouncement", BuildRoundAnnouncement);
        EngineHost.RegisterScene("GameRound", BuildGameRound);
        EngineHost.RegisterScene("Scoreboard", BuildScoreboard);
        EngineHost.RegisterScene("Winner", BuildWinner);
        // SceneTest gets a Canvas and a single SceneTest object, with no wiring and no reset tab.
        EngineHost.RegisterScene("SceneTest", () => Make("SceneTest", Canvas().transform, typeof(SceneTest)));
    }

    /// <summary>The scene's manager: the behaviour with a testMode field, where it has one.</summary>
    public static MonoBehaviour SceneManagerBehaviour() =>
        EngineHost.FindAll<MonoBehaviour>().FirstOrDefault(b => b.GetType().GetField("testMode") != null);

    private static void BuildLobby()
    {
        Transform canvas = Canvas().transform;
        GameObject logo = Make("Logo", canvas);
        TMP_Text logoText = Text("LogoText", logo.transform, "ФАКТ ИЛИ ЛОЖЬ");
        // Because logo is passed as the host, PulsLogo goes onto the existing Logo object and the
        // name argument goes unused.
        Manager<PulsLogo>("Logo", null, p => p.logoText = logoText, logo);

        TMP_Text roomCode = Text("RoomCodeText", canvas);
        TMP_Text playerList = Text("PlayerListText", canvas);
        TMP_Text hostMessage = Text("HostMessageText", canvas);

        GameObject menu = Make("MenuPanel", canvas);
        GameObject reset = Make("ResetButton", menu.transform, typeof(Image), typeof(Button));
        Text("ResetButtonText", reset.transform, "НОВАЯ КОМНАТА");
        // The menu is built while visible so its button exists, then hidden. The same reset Button
        // becomes both LobbyManager.resetButton and NavigationController.firstButton.
        menu.SetActive(false);

        Manager<LobbyManager>("LobbyManager", canvas, m =>
        {
            m.roomCodeText = roomCode;
            m.playerListText = playerList;
            m.hostMessageText = hostMessage;
            // The AudioSource is added to the manager's own object while that object is still
            // inactive.
            m.audioSource = m.gameObject.AddComponent<AudioSource>();
            m.gongSound = Blank("gong", 2f);
            m.resetButton = reset.GetComponent<Button>();
        });
        Manager<NavigationController>("NavigationController", canvas, n =>
        {
            n.menuPanel = menu;
            n.firstButton = reset.GetComponent<Button>();
        });
    }

    private static void BuildIntro()
    {
        Transform canvas = Canvas().transform;
        GameObject logo = Make("Logo", canvas, typeof(Animator));
        Text("LogoText", logo.transform, "ФАКТ ИЛИ ЛОЖЬ");
        GameObject players = Make("PlayersContainer", canvas, typeof(HorizontalLayoutGroup));

        // PlayerBadge is a prefab template made by Asset with no parent, so it sits outside the
        // Canvas. Its NameText and CrownIcon children are part of it.
        GameObject badge = Asset("PlayerBadge");
        Text("NameText", badge.transform);
        // CrownIcon starts hidden on the template.
        Make("CrownIcon", badge.transform, typeof(Image)).SetActive(false);

        Manager<IntroManager>("IntroManager", canvas, m =>
        {
            m.playersContainer = players.transform;
            m.playerBadgePrefab = badge;
            m.voiceClip = Blank("intro_voice", 4f);
            m.logoAnimator = logo.GetComponent<Animator>();
            m.logoRect = (RectTransform)logo.transform;
        });
        ResetTab(canvas);
    }

    private static void BuildRoundAnnouncement()
    {
        Transform canvas = Canvas().transform;
        TMP_Text round = Text("RoundNumberText", canvas);
        TMP_Text correct = Text("CorrectAnswerText", canvas);
        TMP_Text fake = Text("FakeAnswerText", canvas);
        Manager<RoundAnnouncementManager>("RoundAnnouncementManager", canvas, m =>
        {
            m.roundNumberText = round;
            m.correctAnswerText = correct;
            m.fakeAnswerText = fake;
            m.round1Voice = Blank("round1_voice", 2f);
            m.round2Voice = Blank("round2_voice", 2f);
            m.round3Voice = Blank("round3_voice", 2f);
        });
        ResetTab(canvas);
    }

    private static void BuildGameRound()
    {
        Transform canvas = Canvas().transform;
        TMP_Text round = Text("RoundText", canvas);
        TMP_Text question = Text("QuestionText", canvas);
        TMP_Text status = Text("StatusText", canvas);
        GameObject progressBar = Make("ProgressBar", canvas);
        GameObject fill = Make("ProgressBarFill", progressBar.transform, typeof(Image));
        GameObject answers = Make("AnswersContainer", canvas);
        GameObject players = Make("PlayersContainer", canvas, typeof(HorizontalLayoutGroup));

        // Besides the Image that every Asset gets, the AnswerCard template also carries a Button.
        GameObject card = Asset("AnswerCard", typeof(Button));
        Text("AnswerText", card.transform);
        Text("AuthorText", card.transform);
        // This PlayerBadge template is a new one for this scene. It has only NameText and no
        // CrownIcon, unlike Intro's.
        GameObject badge = Asset("PlayerBadge");
        Text("NameText", badge.transform);
        GameObject authorBadge = Asset("AuthorBadge");
        Text("AuthorBadgeText", authorBadge.transform);
        GameObject voterBadge = Asset("VoterBadge");
        Text("VoterText", voterBadge.transform);

        Manager<GameRoundManager>("GameRoundManager", canvas, m =>
        {
            m.remoteQuestionBank = questionBank;
            m.roundText = round;
            m.questionText = question;
            m.statusText = status;
            m.questionRect = (RectTransform)question.transform;
            m.progressBarRect = (RectTransform)progressBar.transform;
            m.progressBarFill = fill.GetComponent<Image>();
            m.answersContainer = answers.transform;
            m.answerCardPrefab = card;
            m.playersContainer = players.transform;
            m.playerBadgePrefab = badge;
            m.authorBadgePrefab = authorBadge;
            m.voterBadgePrefab = voterBadge;
            m.voiceBank = voiceBank;
            // Instance is read while the scene is built. It is null unless the client made in Boot
            // has already run its Awake.
            m.supabaseClient = SupabaseClient.Instance;
        });
        ResetTab(canvas);
    }

    private static void BuildScoreboard()
    {
        GameObject canvasObject = Canvas();
        Transform canvas = canvasObject.transform;
        // Make builds the LightSpot Image under the Canvas, and Manager adds SoftLightSpot to it
        // with nothing to wire. The name passed to Manager is unused because a host is given.
        Manager<SoftLightSpot>("LightSpot", null, s => { }, Make("LightSpot", canvas, typeof(Image)));
        TMP_Text title = Text("RoundTitleText", canvas);
        TMP_Text timer = Text("TimerText", canvas);
        GameObject players = Make("PlayersContainer", canvas);

        GameObject row = Asset("PlayerRow");
        Text("PlaceText", row.transform);
        Text("NameText", row.transform);
        Text("ScoreText", row.transform);
        // LieBadge and its LieText are children of the PlayerRow template, so they come with every
        // row made from it.
        GameObject lieBadge = Make("LieBadge", row.transform, typeof(Image));
        Text("LieText", lieBadge.transform);

        Manager<ScoreboardManager>("ScoreboardManager", canvas, m =>
        {
            m.playersContainer = players.transform;
            m.playerRowPrefab = row;
            m.roundTitleText = title;
            m.timerText = timer;
            m.voiceBank = voiceBank;
        });
        ResetTab(canvas);
    }

    private static void BuildWinner()
    {
        Transform canvas = Canvas().transform;
        TMP_Text winnerName = Text("WinnerNameText", canvas);
        TMP_Text winnerScore = Text("WinnerScoreText", canvas);
        TMP_Text timer = Text("TimerText", canvas);
        GameObject playersPanel = Make("PlayersPanel", canvas);
        GameObject answersPanel = Make("AnswersPanel", canvas);

        GameObject playerRow = Asset("PlayerFinalRow");
        Text("PlayerName", playerRow.transform);
        Text("PlayerScore", playerRow.transform);
        GameObject answerBadge = Asset("FinalBadge");
        Text("AnswerText", answerBadge.transform);
        Text("AuthorText", answerBadge.transform);

        Manager<WinnerManager>("WinnerManager", canvas, m =>
        {
            m.winnerNameText = winnerName;
            m.winnerScoreText = winnerScore;
            m.timerText = timer;
            m.playersPanel = playersPanel.transform;
            m.playersFinalPrefab = playerRow;
            m.answersPanel = answersPanel.transform;
            m.finalBadgePref = answerBadge;
            m.voiceBank = voiceBank;
        });
        ResetTab(canvas);
    }

    // Вкладка «сброс» внизу экрана во всех игровых сценах
    private static void ResetTab(Transform canvas)
    {
        GameObject tab = Make("ResetTab", canvas, typeof(Image), typeof(Button), typeof(CanvasGroup));
        RectTransform rect = (RectTransform)tab.transform;
        rect.sizeDelta = new Vector2(280f, 70f);
        rect.anchoredPosition = new Vector2(0f, -505f);
        Text("ResetTabText", tab.transform, "СБРОС");
        // ResetButtonController goes onto the tab itself, after the tab's Button and text child
        // already exist.
        Manager<ResetButtonController>("ResetTab", null, r => { }, tab);
    }

    /// <summary>
    /// Each scene gets a fresh root Canvas of 1920×1080 and its own EventSystem. Both are root
    /// objects, so EngineHost removes them when the next scene loads.
    /// </summary>
    private static GameObject Canvas()
    {
        GameObject canvas = Make("Canvas", null, typeof(Canvas));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        Make("EventSystem", null, typeof(EventSystem), typeof(StandaloneInputModule));
        return canvas;
    }

    /// <summary>
    /// SetParent is called with worldPositionStays false, and a null parent leaves the object at
    /// the root. Components are added in the order they are given.
    /// </summary>
    private static GameObject Make(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>
    /// Every template gets an Image first, then the extra components in order. Templates are never
    /// parented to the Canvas.
    /// </summary>
    private static GameObject Asset(string name, params Type[] components)
    {
        GameObject go = GameObject.CreateAsset(name);
        go.AddComponent<Image>();
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>
    /// Each label is a TextMeshProUGUI on a new child object named after the label. Its text
    /// defaults to empty.
    /// </summary>
    private static TMP_Text Text(string name, Transform parent, string text = "")
    {
        TMP_Text label = Make(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    // Как при загрузке сцены в Unity: поля заполнены до Awake
    private static T Manager<T>(string name, Transform parent, Action<T> wire, GameObject host = null) where T : MonoBehaviour
    {
        // When a host is given, the behaviour joins that object and both name and parent are
        // ignored.
        GameObject go = host ?? Make(name, parent);
        // The earlier activeSelf is restored at the end, so a host that was inactive stays
        // inactive after wiring.
        bool wasActive = go.activeSelf;
        go.SetActive(false);
        T behaviour = go.AddComponent<T>();
        wire(behaviour);
        go.SetActive(wasActive);
        return behaviour;
    }

    // Пустая заглушка вместо звука (missing art)
    private static AudioClip Blank(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
}
