/*
 * Shows the end-of-game screen: it finds the top scorer, lists the other players below them, and
 * shows the most-voted lies, then returns to the Lobby scene. Start either fills demo data or
 * reads the room code from LobbyData and queries Supabase twice, first for scores and then for
 * answers. After both queries finish, PlayWinnerSequence plays a voice clip and then reveals the
 * panels. The shared lists players and topAnswers are rebuilt by each load and read by the display
 * methods. A 60-second AutoTransition coroutine and the continue button both end in
 * OnContinueClick, and the isTransitioning flag makes sure only the first of them acts.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;

public class WinnerManager : MonoBehaviour
{
    [Header("UI Elements - Winner")]
    public TMP_Text winnerNameText;
    public TMP_Text winnerScoreText;
    
    [Header("UI Elements - Players Panel")]
    public Transform playersPanel;
    public GameObject playersFinalPrefab;
    
    [Header("UI Elements - Answers Panel")]
    public Transform answersPanel;
    public GameObject finalBadgePref;
    
    [Header("Settings")]
    public float autoTransitionDelay = 60f;
    /// <summary>
    /// This is the stagger between row pop-ins. With 0.1, the third row in a panel starts growing
    /// 0.2 s after the first.
    /// </summary>
    public float rowAnimationDelay = 0.1f;
    /// <summary>
    /// This caps how many lies LoadTopAnswersFromRoundStats keeps. It is also the number of dash
    /// placeholders made when no lie qualifies.
    /// </summary>
    public int topAnswersCount = 4;
    
    [Header("Test Mode")]
    public bool testMode = false;
    
    [Header("Voice System")]
    public VoiceBank voiceBank;
    public VoicePlayer voicePlayer;
    
    private SupabaseClient supabase;
    private string roomCode;
    private bool isTransitioning = false;
    private float timer;
    /// <summary>
    /// This list is sorted by descending score before display, so index 0 is always the winner that
    /// ShowWinner reads.
    /// </summary>
    private List<PlayerFinalData> players = new List<PlayerFinalData>();
    private List<AnswerFinalData> topAnswers = new List<AnswerFinalData>();
    
    private void Awake()
    {
        // ✅ VoicePlayer создается автоматически
        if (voicePlayer == null)
        {
            // Awake runs before Start and before any other script's Start, so other objects can
            // already rely on voicePlayer being set.
            voicePlayer = gameObject.AddComponent<VoicePlayer>();
        }
    }
    
    void Start()
    {
        // ✅ Подстраховка
        if (voicePlayer == null)
        {
            voicePlayer = gameObject.AddComponent<VoicePlayer>();
        }
        
        // The countdown is reset here even on the error paths below. On those paths the timer text
        // still ticks down, but no AutoTransition is started, so the scene stays until the button
        // is pressed.
        timer = autoTransitionDelay;
        
        if (testMode)
        {
            StartTestMode();
        }
        else
        {
            roomCode = LobbyData.RoomCode;
            if (string.IsNullOrEmpty(roomCode))
            {
                Debug.LogError("❌ Нет кода комнаты!");
                // Returning here skips both the data load and the auto-transition coroutine.
                return;
            }
            
            supabase = SupabaseClient.Instance;
            if (supabase == null)
            {
                Debug.LogError("❌ SupabaseClient не найден!");
                return;
            }
            
            LoadWinnerData();
        }
        
        // This only runs on the test path or after a load has been started. The load itself
        // finishes later through coroutines.
        StartCoroutine(AutoTransition());
    }
    
    void Update()
    {
        // The display stops once a transition begins, so the number freezes. It also stops when
        // the timer drops to zero or below. It is separate from AutoTransition, which uses its own
        // WaitForSeconds.
        if (!isTransitioning && timer > 0)
        {
            timer -= Time.deltaTime;
            if (timerText != null)
            {
                timerText.text = $"{Mathf.CeilToInt(timer)}";
            }
        }
    }
    
    private IEnumerator PlayWinnerSequence()
    {
        // ✅ Голос победителя (winnerIntroVoices)
        if (voiceBank != null && voicePlayer != null && voiceBank.winnerIntroVoices != null && voiceBank.winnerIntroVoices.Length > 0)
        {
            // Yielding on the returned value makes the answers panel wait until the voice
            // finishes, assuming PlayRandom returns a wait that lasts for the clip.
            yield return voicePlayer.PlayRandom(voiceBank.winnerIntroVoices, 0f);
        }
        else
        {
            Debug.LogWarning("⚠️ Нет голосового сопровождения для Winner (winnerIntroVoices)");
        }
        
        yield return new WaitForSeconds(1f);
        // The answers appear 1 s after the voice. Then, 2 s later, the winner labels are set
        // again; in test mode they were already set before the sequence started.
        DisplayAnswers();
        yield return new WaitForSeconds(2f);
        ShowWinner();
    }
    
    private void StartTestMode()
    {
        players.Clear();
        topAnswers.Clear();
        
        string[] demoNames = { "Алексей", "Мария", "Дмитрий", "Екатерина", "Сергей", "Анна" };
        int[] demoScores = { 450, 380, 320, 280, 200, 150 };
        
        for (int i = 0; i < demoNames.Length; i++)
        {
            PlayerFinalData data = new PlayerFinalData();
            data.playerName = demoNames[i];
            data.totalScore = demoScores[i];
            players.Add(data);
        }
        
        // The demo scores are already in descending order. Sorting keeps this path in line with
        // the live path, which needs the sort.
        players = players.OrderByDescending(p => p.totalScore).ToList();
        
        string[] demoAnswers = { "Я умею летать", "Земля плоская", "2+2=5", "Луна из сыра" };
        string[] demoAuthors = { "Алексей", "Мария", "Дмитрий", "Екатерина" };
        int[] demoVotes = { 7, 5, 4, 3 };
        
        for (int i = 0; i < demoAnswers.Length; i++)
        {
            AnswerFinalData data = new AnswerFinalData();
            data.answerText = demoAnswers[i];
            data.authorName = demoAuthors[i];
            data.voteCount = demoVotes[i];
            topAnswers.Add(data);
        }
        
        // In test mode the winner and player rows appear at once. Only the answers wait for the
        // voice sequence.
        ShowWinner();
        DisplayPlayers();
        
        // ✅ Тестовый режим тоже запускает последовательность со звуками
        StartCoroutine(PlayWinnerSequence());
    }
    
    private void LoadWinnerData()
    {
        StartCoroutine(LoadWinnerDataCoroutine());
    }
    
    private IEnumerator LoadWinnerDataCoroutine()
    {
        bool playersLoaded = false;
        bool answersLoaded = false;
        
        // Every round_stats row for the room is fetched. The room_id=eq. filter string is passed
        // through to the query as it is.
        StartCoroutine(supabase.Get<RoundStatsData>("round_stats",
            (List<RoundStatsData> statsData) =>
            {
                // A player's total is taken from the latest round only, not summed. Each name
                // first gets 0 and is overwritten only by a row from the latest round. Example:
                // rounds 1 and 2, Ann has total_score 120 in round 2, so Ann gets 120. Bob appears
                // only in round 1, so Bob stays at 0. Entries with the same name merge, and the
                // last one seen in the latest round wins.
                if (statsData != null && statsData.Count > 0)
                {
                    Dictionary<string, int> playerTotalScores = new Dictionary<string, int>();
                    int latestRound = statsData.Max(s => s.round_number);
                    
                    foreach (var round in statsData)
                    {
                        if (round.player_data != null)
                        {
                            foreach (var player in round.player_data)
                            {
                                // A null name falls back to the literal placeholder, so several
                                // unnamed players collapse into one entry.
                                string playerName = player.name ?? "Игрок";
                                
                                if (!playerTotalScores.ContainsKey(playerName))
                                {
                                    playerTotalScores[playerName] = 0;
                                }
                                if (round.round_number == latestRound) playerTotalScores[playerName] = player.total_score;
                            }
                        }
                    }
                    
                    players.Clear();
                    foreach (var kvp in playerTotalScores)
                    {
                        PlayerFinalData data = new PlayerFinalData();
                        data.playerName = kvp.Key;
                        data.totalScore = kvp.Value;
                        players.Add(data);
                    }
                    
                    players = players.OrderByDescending(p => p.totalScore).ToList();
                    
                    ShowWinner();
                    DisplayPlayers();
                }
                // The flag is set even when there is no data, and also in the error callback. This
                // keeps the WaitUntil below from hanging forever.
                playersLoaded = true;
            },
            (string error) =>
            {
                Debug.LogError($"❌ Ошибка загрузки round_stats: {error}");
                playersLoaded = true;
            },
            $"room_id=eq.{roomCode}"));
        
        // The answers query waits until the scores callback has run, so the two requests never
        // overlap.
        yield return new WaitUntil(() => playersLoaded);
        
        StartCoroutine(LoadTopAnswersFromRoundStats((answers) =>
        {
            topAnswers = answers ?? new List<AnswerFinalData>();
            
            if (topAnswers.Count == 0)
            {
                // With no qualifying lies, dash rows are shown, so the answers panel is never left
                // empty.
                CreateEmptyTopAnswers();
            }
            answersLoaded = true;
        }));
        
        yield return new WaitUntil(() => answersLoaded);
        
        // ✅ Теперь играет последовательность со звуками
        StartCoroutine(PlayWinnerSequence());
    }
    
    private IEnumerator LoadTopAnswersFromRoundStats(System.Action<List<AnswerFinalData>> onComplete)
    {
        bool completed = false;
        List<AnswerFinalData> result = new List<AnswerFinalData>();
        
        // This issues the same round_stats query a second time. This pass reads only best_lie and
        // lie_votes from each player entry.
        StartCoroutine(supabase.Get<RoundStatsData>("round_stats",
            (List<RoundStatsData> statsData) =>
            {
                if (statsData != null && statsData.Count > 0)
                {
                    List<AnswerFinalData> allAnswers = new List<AnswerFinalData>();
                    
                    foreach (var round in statsData)
                    {
                        if (round.player_data != null)
                        {
                            foreach (var player in round.player_data)
                            {
                                // Empty lies and the two placeholder strings are skipped so they
                                // cannot take a top slot.
                                if (!string.IsNullOrEmpty(player.best_lie) && 
                                    player.best_lie != "(нет ответа)" && 
                                    player.best_lie != "—")
                                {
                                    allAnswers.Add(new AnswerFinalData
                                    {
                                        answerText = player.best_lie,
                                        authorName = player.name,
                                        voteCount = player.lie_votes > 0 ? player.lie_votes : 0,
                                        roundNumber = round.round_number
                                    });
                                }
                            }
                        }
                    }
                    
                    // OrderByDescending is a stable sort, so lies with equal votes keep their
                    // round and player order. Take simply returns fewer rows when fewer than
                    // topAnswersCount qualify.
                    result = allAnswers
                        .OrderByDescending(a => a.voteCount)
                        .Take(topAnswersCount)
                        .ToList();
                }
                completed = true;
            },
            (string error) =>
            {
                Debug.LogWarning($"⚠️ Ошибка загрузки топ ответов: {error}");
                completed = true;
            },
            $"room_id=eq.{roomCode}"));
        
        yield return new WaitUntil(() => completed);
        // The result stays an empty list if the request failed or returned nothing. The caller
        // treats both cases the same way.
        onComplete?.Invoke(result);
    }
    
    private void CreateEmptyTopAnswers()
    {
        topAnswers.Clear();
        for (int i = 0; i < topAnswersCount; i++)
        {
            AnswerFinalData data = new AnswerFinalData();
            // DisplayAnswers turns a dash text into a plain dash without quotes, so these rows
            // show as empty slots.
            data.answerText = "—";
            data.authorName = "—";
            data.voteCount = 0;
            topAnswers.Add(data);
        }
    }
    
    private void ShowWinner()
    {
        // With no players loaded, the winner labels keep whatever the scene set them to.
        if (players.Count == 0) return;
        
        PlayerFinalData winner = players[0];
        
        if (winnerNameText != null)
            winnerNameText.text = winner.playerName;
        
        if (winnerScoreText != null)
            winnerScoreText.text = winner.totalScore.ToString();
    }
    
    private void DisplayPlayers()
    {
        if (playersPanel == null || playersFinalPrefab == null) return;
        
        // Destroy is deferred to the end of the frame, so removing children while iterating the
        // transform is fine. Because the old rows still exist this frame, the new rows are added
        // after them.
        foreach (Transform child in playersPanel)
        {
            Destroy(child.gameObject);
        }
        
        // This starts at 1 because players[0] is shown in the winner labels. A single-player game
        // gives an empty panel.
        for (int i = 1; i < players.Count; i++)
        {
            PlayerFinalData player = players[i];
            
            GameObject row = Instantiate(playersFinalPrefab, playersPanel);
            
            // The prefab must have children named exactly PlayerName and PlayerScore. If either is
            // missing, that field is left unset and no error is raised.
            var nameText = row.transform.Find("PlayerName")?.GetComponent<TMP_Text>();
            var scoreText = row.transform.Find("PlayerScore")?.GetComponent<TMP_Text>();
            
            if (nameText != null)
                nameText.text = player.playerName;
            
            if (scoreText != null)
                scoreText.text = player.totalScore.ToString();
            
            row.transform.localScale = Vector3.zero;
            // Subtracting 1 makes the first listed player, who is at index 1, start with no delay.
            StartCoroutine(AnimateRowAppear(row, (i - 1) * rowAnimationDelay));
        }
    }
    
    private void DisplayAnswers()
    {
        if (answersPanel == null || finalBadgePref == null) return;
        
        foreach (Transform child in answersPanel)
        {
            Destroy(child.gameObject);
        }
        
        for (int i = 0; i < topAnswers.Count; i++)
        {
            AnswerFinalData answer = topAnswers[i];
            
            GameObject row = Instantiate(finalBadgePref, answersPanel);
            
            // Rows look up children named AnswerText and AuthorText. A missing child is skipped
            // silently.
            var textComponent = row.transform.Find("AnswerText")?.GetComponent<TMP_Text>();
            var authorText = row.transform.Find("AuthorText")?.GetComponent<TMP_Text>();
            
            if (textComponent != null)
            {
                if (string.IsNullOrEmpty(answer.answerText) || 
                    answer.answerText == "(нет ответа)" || 
                    answer.answerText == "—")
                {
                    textComponent.text = "—";
                }
                else
                {
                    // Real lies are shown in quotes. Placeholders become a bare dash so they don't
                    // look like answers.
                    textComponent.text = $"\"{answer.answerText}\"";
                }
            }
            
            if (authorText != null)
            {
                authorText.text = string.IsNullOrEmpty(answer.authorName) ? "—" : answer.authorName;
            }
            
            row.transform.localScale = Vector3.zero;
            StartCoroutine(AnimateRowAppear(row, i * rowAnimationDelay));
        }
    }
    
    private IEnumerator AnimateRowAppear(GameObject obj, float delay)
    {
        yield return new WaitForSeconds(delay);
        
        // The row may have been destroyed during the delay, for example by a second Display call
        // clearing the panel. Unity's overloaded null check catches that.
        if (obj == null) yield break;
        
        float duration = 0.3f;
        float elapsed = 0f;
        Vector3 startScale = Vector3.zero;
        Vector3 endScale = Vector3.one;
        
        while (elapsed < duration)
        {
            if (obj == null) yield break;
            
            float t = elapsed / duration;
            // This is a quadratic ease-out: fast at first, then slowing. At t = 0.5 the scale is 1
            // - 0.5² = 0.75.
            float easeT = 1f - Mathf.Pow(1f - t, 2f);
            
            obj.transform.localScale = Vector3.Lerp(startScale, endScale, easeT);
            elapsed += Time.deltaTime;
            yield return null;
        }
        
        // The loop stops at the last frame before duration, so the scale is set to exactly one
        // here.
        if (obj != null) obj.transform.localScale = Vector3.one;
    }
    
    public TMP_Text timerText;
    
    private IEnumerator AutoTransition()
    {
        // This is scaled time, so pausing with timeScale 0 also pauses the auto-return.
        yield return new WaitForSeconds(autoTransitionDelay);
        
        if (!isTransitioning)
        {
            OnContinueClick();
        }
    }
    
    /// <summary>
    /// This is reachable from the button and from AutoTransition. The flag keeps a second call from
    /// starting another scene load.
    /// </summary>
    public void OnContinueClick()
    {
        if (isTransitioning) return;
        isTransitioning = true;
        
        // The round counter and room code are reset so the next game starts fresh and this screen
        // can't reuse an old room.
        LobbyData.CurrentRound = 1;
        LobbyData.RoomCode = null;
        
        // The fade is used when a FadeTransition singleton exists. Otherwise the scene loads
        // immediately.
        if (FadeTransition.Instance != null)
        {
            FadeTransition.Instance.FadeToScene("Lobby");
        }
        else
        {
            SceneManager.LoadScene("Lobby");
        }
    }
    
    [System.Serializable]
    public class PlayerFinalData
    {
        public string playerId;
        public string playerName;
        public int totalScore;
    }
    
    [System.Serializable]
    public class AnswerFinalData
    {
        public string answerText;
        public string authorName;
        public int voteCount;
        public int roundNumber;
    }
}
