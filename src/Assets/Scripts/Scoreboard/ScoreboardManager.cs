/*
 * Shows the end-of-round standings. It loads per-round stats for the current room through the
 * Supabase client, or builds random test players, then rolls them up into one score and one best
 * lie per player name and lays out one ranked row per player. Rows are created hidden and off to
 * one side, a round summary voice line plays once, and then the rows slide in one after another.
 * AutoTransition runs alongside from Start and waits for the allAnimationsComplete flag, or for
 * autoTransitionDelay as a fallback, before bumping LobbyData.CurrentRound and loading the
 * RoundAnnouncement scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class ScoreboardManager : MonoBehaviour
{
    [Header("UI Elements")]
    public Transform playersContainer;
    public GameObject playerRowPrefab;
    public TMP_Text roundTitleText;
    public TMP_Text timerText;
    
    [Header("Settings")]
    public float autoTransitionDelay = 30f;
    public float rowAppearDuration = 0.4f;
    public float rowAnimationDelay = 0.15f;
    public float rowHeight = 80f;
    
    [Header("Side Animation Settings")]
    public float sideAnimationDuration = 0.5f;
    public float sideAnimationDelay = 0.2f;
    public float sideStartOffset = 300f;
    public bool animateFromLeft = true;
    
    [Header("Test Mode")]
    public bool testMode = false;
    public int testPlayersCount = 6;
    public string[] testNames = { "Алексей", "Мария", "Дмитрий", "Екатерина", "Сергей", "Анна" };
    public string[] testLies = { "Я умею летать", "Земля плоская", "2+2=5", "Луна из сыра", "Я не спал неделю", "Вода мокрая" };
    
    /// <summary>
    /// Score range for test players only; UnityEngine.Random.Range with ints excludes the upper
    /// bound, so the defaults give 0 to 199.
    /// </summary>
    public int minScore = 0;
    public int maxScore = 200;
    
    [Header("Badge Settings")]
    public Color defaultBadgeColor = new Color(0.165f, 0.255f, 0.4f, 1);  // Синий
    public Color leaderBadgeColor = new Color(0.3f, 0.5f, 0.3f, 1);       // Зелёный для лидера
    
    [Header("Voice System")]
    public VoiceBank voiceBank;
    public VoicePlayer voicePlayer;
    
    private SupabaseClient supabase;
    private string roomCode;
    private int currentRound;
    /// <summary>
    /// Set once just before the scene load; it freezes the countdown and keeps AutoTransition from
    /// loading twice.
    /// </summary>
    private bool isTransitioning = false;
    /// <summary>
    /// Drives only the on-screen countdown; the actual leave time is decided by AutoTransition.
    /// </summary>
    private float timer;
    
    private List<PlayerScoreData> players = new List<PlayerScoreData>();
    private List<GameObject> createdRows = new List<GameObject>();
    
    private bool isVoicePlaying = false;
    private bool hasVoicePlayed = false;  // ← Озвучка играется только один раз
    /// <summary>
    /// Set by DisplayRowsWithSideAnimation once every row has slid in; AutoTransition polls it to
    /// leave early.
    /// </summary>
    private bool allAnimationsComplete = false;
    
    [System.Serializable]
    public class PlayerScoreData
    {
        public string playerName;
        public string bestLie;
        public int totalScore;
    }
    
    void Awake()
    {
        if (voicePlayer == null)
        {
            // Ensures PlayScoreboardVoice has a player; voiceBank is not created here, so without
            // one assigned the voice step is skipped.
            voicePlayer = gameObject.AddComponent<VoicePlayer>();
        }
        
        hasVoicePlayed = false;
        isVoicePlaying = false;
        allAnimationsComplete = false;
    }
    
    void Start()
    {
        timer = autoTransitionDelay;
        
        if (testMode)
        {
            if (roundTitleText != null)
                roundTitleText.text = "ИТОГИ РАУНДА (ТЕСТ)";
            
            GenerateTestData();
            StartCoroutine(DisplayRowsWithSideAnimation());
            // Test mode needs no room code or Supabase client and starts the rows directly.
            StartCoroutine(AutoTransition());
            return;
        }
        
        roomCode = LobbyData.RoomCode;
        currentRound = LobbyData.CurrentRound;

        // Returning early here or at the client check means AutoTransition is never started, so
        // the scene stays put.
        if (string.IsNullOrEmpty(roomCode))
        {
            Debug.LogError("❌ Нет кода комнаты!");
            return;
        }
        
        supabase = SupabaseClient.Instance;
        
        if (supabase == null)
        {
            Debug.LogError("❌ SupabaseClient не найден!");
            return;
        }
        
        LoadRoundData();
        // Started at once, in parallel with the load; its timeout covers a load that fails or
        // never shows rows.
        StartCoroutine(AutoTransition());
    }
    
    void Update()
    {
        if (!isTransitioning && timer > 0)
        {
            timer -= Time.deltaTime;
            if (timerText != null)
                timerText.text = $"{Mathf.CeilToInt(timer)}";
        }
    }
    
    void GenerateTestData()
    {
        players.Clear();
        // Capped by the name count; lies are drawn at random, so two players can share one.
        int count = Mathf.Min(testPlayersCount, testNames.Length);
        for (int i = 0; i < count; i++)
        {
            players.Add(new PlayerScoreData
            {
                playerName = testNames[i % testNames.Length],
                bestLie = testLies[UnityEngine.Random.Range(0, testLies.Length)],
                totalScore = UnityEngine.Random.Range(minScore, maxScore)
            });
        }
        
        players = players.OrderByDescending(p => p.totalScore).ToList();
    }
    
    void LoadRoundData()
    {
        StartCoroutine(LoadRoundDataCoroutine());
    }
    
    IEnumerator LoadRoundDataCoroutine()
    {
        bool completed = false;
        
        // Fetches every round_stats row for this room, all rounds, using the room_id=eq.<code>
        // filter string.
        StartCoroutine(supabase.Get<RoundStatsData>("round_stats", (statsData) =>
        {
            if (statsData != null && statsData.Count > 0)
            {
                var totalByPlayer = new Dictionary<string, int>();
                var nameByPlayer = new Dictionary<string, string>();
                var bestLieByPlayer = new Dictionary<string, string>();
                int latestRound = statsData.Max(s => s.round_number);
                
                foreach (var stats in statsData)
                {
                    if (stats.player_data != null)
                    {
                        foreach (var p in stats.player_data)
                        {
                            // Players without a name all fall under one placeholder key, so their
                            // entries merge into one row.
                            string playerName = p.name ?? "Игрок";
                            
                            if (!nameByPlayer.ContainsKey(playerName))
                                nameByPlayer[playerName] = playerName;
                            
                            if (!totalByPlayer.ContainsKey(playerName))
                                totalByPlayer[playerName] = 0;
                            
                            // The total comes only from the latest round's row, e.g. a player with
                            // 150 in round 2 gets 150, while one seen only in round 1 stays at 0.
                            if (stats.round_number == latestRound) totalByPlayer[playerName] = p.total_score;
                            
                            // A lie counts only with at least one vote and a real answer; later
                            // qualifying entries overwrite earlier ones, so the last in returned
                            // order is kept.
                            if (p.lie_votes > 0 && !string.IsNullOrEmpty(p.best_lie) && p.best_lie != "(нет ответа)")
                            {
                                if (!bestLieByPlayer.ContainsKey(playerName) || p.lie_votes > 0)
                                    bestLieByPlayer[playerName] = p.best_lie;
                            }
                        }
                    }
                }
                
                players.Clear();
                foreach (var kvp in totalByPlayer)
                {
                    players.Add(new PlayerScoreData
                    {
                        playerName = kvp.Key,
                        totalScore = kvp.Value,
                        bestLie = bestLieByPlayer.ContainsKey(kvp.Key) ? bestLieByPlayer[kvp.Key] : "—"
                    });
                }
                
                players = players.OrderByDescending(p => p.totalScore).ToList();
                
                if (roundTitleText != null)
                    roundTitleText.text = "ИТОГИ РАУНДА";
                
                StartCoroutine(DisplayRowsWithSideAnimation());
            }
            else
            {
                Debug.LogWarning("⚠️ Нет данных в round_stats");
                ShowNoDataMessage();
            }
            
            // Both callbacks set this flag so the WaitUntil below ends on success and on error.
            completed = true;
        }, (error) =>
        {
            Debug.LogError("❌ Ошибка загрузки данных: " + error);
            ShowNoDataMessage();
            completed = true;
        }, "room_id=eq." + roomCode));
        
        yield return new WaitUntil(() => completed);
    }
    
    void ShowNoDataMessage()
    {
        // Empties the list and the container, then puts a single centered text object in place of
        // the rows.
        players.Clear();
        if (playersContainer != null)
        {
            foreach (Transform child in playersContainer)
                Destroy(child.gameObject);
            
            GameObject messageObj = new GameObject("NoDataText");
            messageObj.transform.SetParent(playersContainer, false);
            var messageText = messageObj.AddComponent<TextMeshProUGUI>();
            messageText.text = "⏳ ЗАГРУЗКА ДАННЫХ...";
            messageText.alignment = TextAlignmentOptions.Center;
            messageText.fontSize = 24;
            messageText.color = Color.white;
            
            RectTransform msgRect = messageObj.GetComponent<RectTransform>();
            msgRect.sizeDelta = new Vector2(500, 100);
            msgRect.anchoredPosition = Vector2.zero;
        }
    }
    
    IEnumerator DisplayRowsWithSideAnimation()
    {
        allAnimationsComplete = false;
        
        // Exiting here leaves allAnimationsComplete false, so AutoTransition falls back to its
        // timeout.
        if (playersContainer == null || playerRowPrefab == null) yield break;
        
        // Очищаем старые строки
        foreach (Transform child in playersContainer)
            Destroy(child.gameObject);
        createdRows.Clear();
        
        // -1 puts rows to the left of their target and +1 to the right, offset by sideStartOffset.
        float direction = animateFromLeft ? -1f : 1f;
        
        // Создаём все строки
        for (int i = 0; i < players.Count; i++)
        {
            var player = players[i];
            
            GameObject rowObj = Instantiate(playerRowPrefab, playersContainer);
            
            // Находим тексты
            var placeText = rowObj.transform.Find("PlaceText")?.GetComponent<TMP_Text>();
            var nameText = rowObj.transform.Find("NameText")?.GetComponent<TMP_Text>();
            var scoreText = rowObj.transform.Find("ScoreText")?.GetComponent<TMP_Text>();
            // Unlike the Find calls above, which check only direct children, this searches the
            // whole row hierarchy by object name.
            var lieText = rowObj.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.gameObject.name == "LieText");
            var badgeImage = rowObj.transform.Find("LieBadge")?.GetComponent<Image>();
            
            // Заполняем данные
            if (placeText != null) placeText.text = i switch
            {
                0 => "🥇",
                1 => "🥈",
                2 => "🥉",
                _ => $"{i + 1}."
            };
            if (nameText != null) nameText.text = player.playerName;
            if (lieText != null) lieText.text = $"\"{player.bestLie}\"";
            if (scoreText != null) scoreText.text = $"{player.totalScore}";
            
            if (badgeImage != null)
                badgeImage.color = i == 0 ? leaderBadgeColor : defaultBadgeColor;
            
            // Устанавливаем позицию за пределами
            RectTransform rect = rowObj.GetComponent<RectTransform>();
            if (rect != null)
            {
                // Keeps the prefab's y and moves only x off to the side; the real target is
                // applied later in AnimateRowFromSide.
                Vector2 startPos = rect.anchoredPosition;
                startPos.x = direction * sideStartOffset;
                rect.anchoredPosition = startPos;
            }
            
            rowObj.transform.localScale = Vector3.one;
            
            // A CanvasGroup lets the whole row fade in with one alpha value.
            CanvasGroup canvasGroup = rowObj.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
                canvasGroup = rowObj.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            
            createdRows.Add(rowObj);
        }
        
        // Обновляем макет
        LayoutRebuilder.ForceRebuildLayoutImmediate(playersContainer as RectTransform);
        
        // Waits one frame before the voice step and the slide-in.
        yield return null;
        
        // Запускаем озвучку
        yield return StartCoroutine(PlayScoreboardVoice());
        
        // Запускаем вылет только после озвучки
        for (int i = 0; i < createdRows.Count; i++)
        {
            GameObject rowObj = createdRows[i];
            
            CanvasGroup canvasGroup = rowObj.GetComponent<CanvasGroup>();
            RectTransform rect = rowObj.GetComponent<RectTransform>();
            
            // Вычисляем целевую позицию по индексу
            float targetY = i * rowHeight - (players.Count - 1) * rowHeight / 2f;
            Vector2 targetPos = new Vector2(0, -targetY);
            
            // Анимация вылета
            StartCoroutine(AnimateRowFromSide(rowObj, rect, canvasGroup, targetPos, direction));
            
            // Staggers each row's start by sideAnimationDelay, while each slide still lasts
            // sideAnimationDuration.
            yield return new WaitForSeconds(sideAnimationDelay);
        }
        
        // Ждём завершения всех анимаций
        float totalDuration = sideAnimationDelay * createdRows.Count + sideAnimationDuration;
        yield return new WaitForSeconds(totalDuration + 0.5f);
        allAnimationsComplete = true;
    }
    
    IEnumerator AnimateRowFromSide(GameObject rowObj, RectTransform rect, CanvasGroup canvasGroup, Vector2 targetPosition, float direction)
    {
        // Rows can be destroyed mid-slide, for example by a scene change, so this is checked again
        // on every frame.
        if (rowObj == null || rect == null) yield break;
        
        float duration = sideAnimationDuration;
        float elapsed = 0f;
        
        // The start takes the target's y, so the row moves only horizontally.
        Vector2 startPosition = new Vector2(direction * sideStartOffset, targetPosition.y);
        
        rect.anchoredPosition = startPosition;
        canvasGroup.alpha = 0f;
        
        while (elapsed < duration)
        {
            if (rowObj == null || rect == null) yield break;
            
            float progress = elapsed / duration;
            // Quadratic ease-out, e.g. at progress 0.5 the row is 0.75 of the way in and 0.75
            // opaque.
            float ease = 1f - Mathf.Pow(1f - progress, 2f);
            
            rect.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, ease);
            canvasGroup.alpha = ease;
            
            elapsed += Time.deltaTime;
            yield return null;
        }
        
        // The loop ends with progress just below 1, so the final position and alpha are snapped
        // exactly.
        if (rect != null)
            rect.anchoredPosition = targetPosition;
        if (canvasGroup != null)
            canvasGroup.alpha = 1f;
    }
    
    IEnumerator PlayScoreboardVoice()
    {
        if (voiceBank == null)
        {
            yield break;
        }
        
        if (voicePlayer == null)
        {
            yield break;
        }
        
        if (isVoicePlaying)
        {
            yield break;
        }
        
        if (hasVoicePlayed)
        {
            yield break;
        }
        
        AudioClip[] voices = null;
        // Only rounds 1 and 2 have summary clips; any other round skips the voice.
        bool isFirstRound = (currentRound == 1);
        bool isSecondRound = (currentRound == 2);
        
        if (isFirstRound)
        {
            voices = voiceBank.round1SummaryVoices;
        }
        else if (isSecondRound)
        {
            voices = voiceBank.round2SummaryVoices;
        }
        
        if (voices != null && voices.Length > 0)
        {
            isVoicePlaying = true;
            // Marked as played before playback starts, so a second call, even during playback,
            // returns at once.
            hasVoicePlayed = true;
            yield return voicePlayer.PlayRandom(voices, 0f);
            isVoicePlaying = false;
        }
    }
    
    IEnumerator AutoTransition()
    {
        float elapsedTime = 0f;
        
        while (!allAnimationsComplete && elapsedTime < autoTransitionDelay)
        {
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        
        // If the rows never finished, an extra 2 s is added, so with the default 30 s delay the
        // scene leaves after 37 s, against 5 s after the rows finish.
        if (!allAnimationsComplete)
        {
            yield return new WaitForSeconds(2f);
        }
        
        yield return new WaitForSeconds(5f);
        
        if (!isTransitioning)
        {
            isTransitioning = true;
            // The next scene reads the incremented round from LobbyData.
            LobbyData.CurrentRound = currentRound + 1;
            
            // Uses the fade transition when one exists in the scene, otherwise loads the scene
            // directly.
            if (FadeTransition.Instance != null)
            {
                FadeTransition.Instance.FadeToScene("RoundAnnouncement");
            }
            else
            {
                SceneManager.LoadScene("RoundAnnouncement");
            }
        }
    }
}
