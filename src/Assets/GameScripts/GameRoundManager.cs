/*
 * Runs one game scene from first question to the last round. Each sub-round loads a remote
 * question, collects player answers from Supabase, shows the correct answer shuffled among the
 * wrong ones as cards, collects votes, reveals them with animation, awards points, and then starts
 * the next sub-round or loads another scene. Control passes through chained coroutines:
 * StartRoundWithVoice, ShowAllAnswers, ShowCardsAndStartVoting, StartShowingVotes,
 * RevealAnswersOneByOne, NextSubRoundAfterDelay and CalculateScores, after which
 * StartRoundWithVoice runs again. Update counts down the answering and voting timers each frame. A
 * shared set of flags (allAnswersReceived, isShowingVotes, isRevealingAnswers, votingTimerRunning,
 * isVoicePlaying, pendingShowAnswers) keeps each phase from starting twice. playerStates,
 * currentAnswers and currentRoundId hold the data that every request and animation reads.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using System.Text.RegularExpressions;

public class GameRoundManager : MonoBehaviour
{

/// <summary>
/// Source of each sub-round's question and voice clips. If it is unassigned, Start tries
/// Resources.Load. If it is still null, StartRoundWithVoice shows an error status and stops the
/// round.
/// </summary>
[Header("Удалённые вопросы")]
public RemoteQuestionBank remoteQuestionBank; // Ссылка на банк удалённых вопросов
/// <summary>
/// Start and StartRoundWithVoice both set this to true, so a false value from the inspector is
/// overwritten before any question is loaded.
/// </summary>
public bool useRemoteQuestions = true; // Флаг использования удалённых вопросов
    
    [Header("UI Elements")]
    public TMP_Text roundText;
    public TMP_Text questionText;
    public Transform answersContainer;
    public GameObject answerCardPrefab;
    public TMP_Text statusText;
    
    [Header("Progress Bar")]
    public Image progressBarFill;
    
    // Голосование
    private float votingTimer;
    /// <summary>
    /// votingTimer counts down from votingTime in UpdateVotingTimerAndProgressBar, but only while
    /// votingTimerRunning is true and votes are not yet being shown. ShowCardsAndStartVoting arms
    /// it, and running out or ProcessVotes seeing all votes disarms it.
    /// </summary>
    private bool votingTimerRunning;
    
    [Header("Players Panel")]
    public Transform playersContainer;
    public GameObject playerBadgePrefab;
    [Header("Voting Timer")]
    public float votingTime = 60f;
    public float popupAnimationDuration = 0.3f;
    
    [Header("Animation Prefabs")]
    public GameObject authorBadgePrefab;
    public GameObject voterBadgePrefab;

    // Текущее состояние
    private int currentRound = 1;
    /// <summary>
    /// currentRound, declared above, comes from LobbyData.CurrentRound in Start, with 0 read as 1.
    /// It selects the points tier, the number shown for points and the intro voice set. Both
    /// counters are 1-based, and NextSubRoundAfterDelay increments currentSubRound until it reaches
    /// subRoundsPerRound.
    /// </summary>
    private int currentSubRound = 1;
    public int totalRounds = 3;
    public int subRoundsPerRound = 3;

    /// <summary>
    /// Room code from the lobby. Every query filters on it (room_id=eq.…), and UpdateGameState uses
    /// it as the key of the rooms row.
    /// </summary>
    private string roomCode;
    private int playersCount;
    
    // Данные игрока
    private string currentQuestion;
    /// <summary>
    /// Compared case-insensitively with each player's answer in ProcessAnswers, and shown as the
    /// truth card in ShowAllAnswers.
    /// </summary>
    private string correctAnswer;
    private AudioClip currentQuestionVoice;
    /// <summary>
    /// Handle to the running StartRoundWithVoice. It is stopped before every restart so two round
    /// coroutines never drive the same flags at once.
    /// </summary>
    private Coroutine roundRoutine;
    private Coroutine revealCoroutine;
    /// <summary>
    /// Position in the reveal. It indexes answerCardsToReveal and currentAnswers together, because
    /// StartShowingVotes rebuilds both lists in the same order.
    /// </summary>
    private int currentRevealIndex;
    /// <summary>
    /// Database id of the current sub-round's rounds row. Zero means not known yet. It is reset at
    /// the start of each sub-round and filled from the insert response, from FindRoundIdByData or
    /// from EnsureRoundIdExists. The answer and vote queries filter on it.
    /// </summary>
    private int currentRoundId;
    
    // Таймер
    private float timer;
    /// <summary>
    /// timer, declared above, is the answering countdown. It is set to timePerSubRound after the
    /// intro voices and decremented in UpdateTimerAndProgressBar while timerRunning is true.
    /// </summary>
    private bool timerRunning;
    /// <summary>
    /// Set once per sub-round when the answering phase ends, either because everyone answered or
    /// because time ran out. It stops the answer timer, the polling loop and the wait loop in
    /// StartRoundWithVoice.
    /// </summary>
    private bool allAnswersReceived;
    public float timePerSubRound = 60f;
    /// <summary>
    /// isShowingVotes becomes true when voting is closed and the reveal order is built.
    /// isRevealingAnswers stays true while RevealAnswersOneByOne runs. Every phase entry checks
    /// both flags so late timer or poll callbacks do nothing.
    /// </summary>
    private bool isShowingVotes;
    private bool hasPulseStarted;
    private bool isRevealingAnswers;
    private bool answersRevealVoicePlayed;
    private bool warningSoundPlayed;
    private bool votingWarningPlayed;
    private bool _isGlobalShuffleDone;
    /// <summary>
    /// Makes CalculateScores read server scores only once per round. After that first read, awarded
    /// points are added locally. NextSubRoundAfterDelay clears it when the round ends.
    /// </summary>
    private bool scoresLoadedForRound;
    
    [Header("Game Settings")]
    public QuestionBank questionBank;
    
    // Данные для отображения
    private List<PlayerAnswer> playerAnswers = new List<PlayerAnswer>();
    /// <summary>
    /// playerAnswers holds the wrong answers from the latest poll and is rebuilt on every poll.
    /// currentAnswers holds one entry per card. After StartShowingVotes, currentAnswers keeps only
    /// the cards to reveal, in reveal order.
    /// </summary>
    private List<AnswerDisplay> currentAnswers = new List<AnswerDisplay>();
    
    /// <summary>
    /// Parsed from a hex string in Awake. Player badges use it while a player has not yet answered,
    /// or not yet voted during voting.
    /// </summary>
    private Color defaultPlayerColor;
    private Color answeredPlayerColor = Color.white;

    [Header("UI Animation")]
    public RectTransform questionRect;
    public RectTransform progressBarRect;
    public Vector2 questionNormalPosition;
    public Vector2 questionUpPosition;
    public Vector2 progressBarNormalPosition;
    public Vector2 progressBarUpPosition;
    
    /// <summary>
    /// Captured in Start from the scene layout. Start also copies them into the normal positions,
    /// so the inspector values of those fields are replaced.
    /// </summary>
    private Vector2 questionStartPosition;
    private Vector2 progressBarStartPosition;
    
    public float timeBetweenAnswers = 3f;
    public float animationSpeed = 8f;
    
    [Header("Supabase")]
    public SupabaseClient supabaseClient;
    
    [Header("Test Mode")]
    public bool testMode = false;
    [Header("Test Mode Settings")]
    public float testAnswerDelay = 3f;
    public float testVoteDelay = 1f;
    public float testVoteInterval = 0.3f;

    [Header("Timer Sound")]
    public AudioClip timerTickTrack;
    public AudioClip timerWarningSound;

    [Header("Voice System")]
    public VoiceBank voiceBank;
    public VoicePlayer voicePlayer;

    [Header("Legacy Voices")]
    public AudioClip roundStartVoice;
    public AudioClip questionIntroVoice;
    public AudioClip timeVoice;
    public AudioClip hurryVoice;
    public AudioClip answersRevealVoice;

    [Header("Vote Animation Sounds")]
    public AudioClip voteRevealSound;
    public AudioClip pointsTransformSound;
    public AudioClip pointsFlySound;
    public AudioClip pointsEarnedSound;
    public AudioClip truthFanfareSound;
    public AudioClip cardFlySound;
    public AudioClip lieRevealSound;

    private AudioClip currentAnswerVoice;

    private AudioSource cachedAudioSource;
    /// <summary>
    /// Looping tick source, added to the object the first time a timer starts. The answering and
    /// voting timers share it, so StopTimerTick silences either one.
    /// </summary>
    private AudioSource timerAudioSource;
    /// <summary>
    /// True while a host voice line plays in StartRoundWithVoice. If the answering phase finishes
    /// during that time, pendingShowAnswers is set instead of interrupting the voice.
    /// </summary>
    private bool isVoicePlaying;
    private bool pendingShowAnswers;
    
    /// <summary>
    /// Rebuilds answer state from the full list of this round's answer rows on every poll, so it
    /// resets all flags before setting them again. An answer equal to the correct one marks its
    /// player as answered but gets no card, so the truth card is not duplicated. When every
    /// connected player has answered, it ends the answering phase.
    /// </summary>
    private void ProcessAnswers(List<AnswerDataSupabase> answersData)
    {
        foreach (PlayerGameState player in playerStates.Values)
        {
            player.hasAnswered = false;
        }

        playerAnswers.Clear();

        foreach (AnswerDataSupabase answerData in answersData)
        {
            string playerId = answerData.player_id;
            string playerName = answerData.player_name;
            string answerText = answerData.answer_text;

            // Both sides are lower-cased but not trimmed. For example, "500 ТОНН" matches a
            // correct answer of "500 тонн", but "500 тонн " with a trailing space becomes a
            // wrong-answer card.
            if (answerText.ToLower() == correctAnswer.ToLower())
            {
                if (playerStates.ContainsKey(playerId))
                {
                    playerStates[playerId].hasAnswered = true;
                }
            }
            else
            {
                if (playerStates.ContainsKey(playerId))
                {
                    playerStates[playerId].hasAnswered = true;
                }
                
                playerAnswers.Add(new PlayerAnswer
                {
                    playerId = playerId,
                    playerName = playerName,
                    answerText = answerText,
                    isCorrect = false
                });
            }
        }

        DisplayPlayers();

        // The answered count can include disconnected players who answered earlier, while the
        // connected count excludes them. For example, with four players, one disconnected and
        // three answered, 3 >= 3 ends the phase.
        int answersCount = playerStates.Values.Count(p => p.hasAnswered);
        int connectedPlayersCount = playerStates.Values.Count(p => !p.isDisconnected);
        
        
        // The connectedPlayersCount > 0 check stops an empty or fully disconnected room from
        // ending the phase. The allAnswersReceived check makes this branch run only once per
        // sub-round.
        if (answersCount >= connectedPlayersCount && connectedPlayersCount > 0 && !allAnswersReceived && !isRevealingAnswers)
        {
            
            allAnswersReceived = true;
            timerRunning = false;
            StopTimerTick();
            
            // While a voice line plays, showing the cards is postponed. CheckPendingAnswers,
            // called after each voice line, performs the deferred ShowAllAnswers.
            if (isVoicePlaying)
            {
                
                pendingShowAnswers = true;
            }
            else if (this != null && gameObject != null)
            {
                
                ShowAllAnswers();
                // Writes "showing_answers" to the room's game_state without waiting for the reply.
                StartCoroutine(UpdateGameState("showing_answers"));
            }
        }
    }
    
    /// <summary>
    /// Called after each voice line in StartRoundWithVoice. It flips pendingShowAnswers back to
    /// false first, then checks the flags again, because a reveal may have started while the voice
    /// was playing.
    /// </summary>
    public void CheckPendingAnswers()
    {
        
        if (pendingShowAnswers && !isVoicePlaying)
        {
            
            pendingShowAnswers = false;
            if (allAnswersReceived && !isRevealingAnswers)
            {
                if (this != null && gameObject != null)
                {
                    ShowAllAnswers();
                    StartCoroutine(UpdateGameState("showing_answers"));
                }
            }
        }
    }
    
    /// <summary>
    /// Builds the card list: the correct answer plus the wrong answers grouped by text. It shuffles
    /// them, gives each a letter, and hands off to ShowCardsAndStartVoting. It returns early if a
    /// reveal is already running, so a late call cannot replace the cards being animated.
    /// </summary>
    private void ShowAllAnswers()
    {
        
        if (isRevealingAnswers)
        {
            
            return;
        }

        
        pendingShowAnswers = false;
        
        timerRunning = false;
        StopTimerTick();
        answersRevealVoicePlayed = false;

        if (statusText != null)
        {
            statusText.text = "Голосование начнется...";
        }

        // Destroy takes effect at the end of the frame. The old cards are gone before
        // ShowCardsAndStartVoting creates new ones, because that coroutine waits for animations
        // first.
        foreach (Transform child in answersContainer)
        {
            Destroy(child.gameObject);
        }

        // The truth card uses the id "correct". SaveAnswersToSupabase leaves out cards with this
        // id, and a vote row whose voted_for_id is "correct" is counted on this card by
        // ProcessVotes and CalculateScores.
        currentAnswers.Clear();
        
        // Добавляем правильный ответ
        currentAnswers.Add(new AnswerDisplay
        {
            answerText = correctAnswer,
            playerName = "ПРАВИЛЬНЫЙ ОТВЕТ",
            isCorrectAnswer = true,
            playerId = "correct",
            voters = new List<string>(),
            voteCount = 0
        });

        // Добавляем неправильные ответы (с учётом возможных дубликатов)
        var groupedWrongAnswers = playerAnswers
            .Where(a => !a.isCorrect)
            .GroupBy(a => a.answerText.ToLower().Trim())
            .Select(g => new AnswerDisplay
            {
                answerText = g.First().answerText,
                playerName = string.Join(", ", g.Select(a => a.playerName)),
                isCorrectAnswer = false,
                playerId = g.First().playerId,
                voters = new List<string>(),
                voteCount = 0,
                allPlayerIds = g.Select(a => a.playerId).ToList(),
                allPlayerNames = g.Select(a => a.playerName).ToList()
            });

        currentAnswers.AddRange(groupedWrongAnswers);

        // Перемешиваем все ответы
        currentAnswers = currentAnswers.OrderBy(x => Random.value).ToList();

        // Присваиваем буквы
        char[] letters = { 'А', 'Б', 'В', 'Г', 'Д', 'Е', 'Ж', 'З', 'И' };
        for (int i = 0; i < currentAnswers.Count; i++)
        {
            currentAnswers[i].letter = letters[i % letters.Length].ToString();
        }

        StartCoroutine(ShowCardsAndStartVoting());
    }

    /// <summary>
    /// Loads the player list first so playerStates is filled before the monitors and the round read
    /// it. It waits half a second, starts the disconnect and room monitors, and then starts the
    /// first sub-round.
    /// </summary>
    private IEnumerator InitializeAndStart()
    {
        yield return StartCoroutine(GetPlayersFromSupabase());
        yield return new WaitForSeconds(0.5f);
        
        StartDisconnectMonitor();
        StartCoroutine(MonitorRoomState());
        
        if (roundRoutine != null) StopCoroutine(roundRoutine);
        roundRoutine = StartCoroutine(StartRoundWithVoice());
    }

    /// <summary>
    /// In normal mode, this reads the round and room code from LobbyData and gets the shared
    /// SupabaseClient. If the room code or client is missing, it logs an error and returns, and no
    /// round starts. Test mode branches off before any of that.
    /// </summary>
    void Start()
    {
        allGameAnswers.Clear();
        currentRoundAnswers.Clear();
        useRemoteQuestions = true;
        
        
        if (remoteQuestionBank == null)
        {
            Debug.LogError("❌ RemoteQuestionBank не назначен! Создаём автоматически...");
            // Fallback lookup by asset name in a Resources folder. If nothing is found, the field
            // stays null and StartRoundWithVoice reports the error.
            remoteQuestionBank = Resources.Load<RemoteQuestionBank>("RemoteQuestionBank");
            if (remoteQuestionBank == null)
            {
                Debug.LogError("❌ RemoteQuestionBank не найден в Resources!");
            }
        }
        
        if (testMode)
        {
            StartTestMode();
            return;
        }

        currentRound = LobbyData.CurrentRound;
        // A lobby value of 0 is read as the first round. Any other value is used as is.
        if (currentRound == 0) currentRound = 1;
        currentSubRound = 1;

        roomCode = LobbyData.RoomCode;

        if (string.IsNullOrEmpty(roomCode))
        {
            Debug.LogError("❌ Нет кода комнаты!");
            return;
        }

        if (questionRect != null)
        {
            // Records the layout positions once. Every sub-round start and NextSubRoundAfterDelay
            // return the question and progress bar to these positions after AnimateMoveUpForVoting
            // moves them up.
            questionStartPosition = questionRect.anchoredPosition;
            questionNormalPosition = questionStartPosition;
        }
        
        if (progressBarRect != null)
        {
            progressBarStartPosition = progressBarRect.anchoredPosition;
            progressBarNormalPosition = progressBarStartPosition;
        }

        supabaseClient = SupabaseClient.Instance;
        
        if (supabaseClient == null)
        {
            Debug.LogError("❌ SupabaseClient не найден!");
            return;
        }
        
        StartCoroutine(InitializeAndStart());
    }

    /// <summary>
    /// Both timers are ticked every frame. Each method checks its own running flag, so only the
    /// active phase's timer changes.
    /// </summary>
    void Update()
    {
        UpdateTimerAndProgressBar();
        UpdateVotingTimerAndProgressBar();
    }

    /// <summary>
    /// Runs before Start. It makes sure an AudioSource exists for the PlayOneShot calls, and adds a
    /// VoicePlayer if none is assigned, because the intro voices are always played through it.
    /// </summary>
    void Awake()
    {
        cachedAudioSource = GetComponent<AudioSource>();
        if (cachedAudioSource == null) cachedAudioSource = gameObject.AddComponent<AudioSource>();
        cachedAudioSource.playOnAwake = false;
        
        ColorUtility.TryParseHtmlString("#52658C", out defaultPlayerColor);
        
        if (voicePlayer == null)
        {
            voicePlayer = gameObject.AddComponent<VoicePlayer>();
        }
    }

    /// <summary>
    /// Stops the round coroutine and the tick loop explicitly. Unity stops the object's other
    /// coroutines when the component is destroyed.
    /// </summary>
    void OnDestroy()
    {
        if (roundRoutine != null)
            StopCoroutine(roundRoutine);
        
        if (timerAudioSource != null)
        {
            timerAudioSource.Stop();
            timerAudioSource = null;
        }
    }
    
    /// <summary>
    /// Sets up an offline game: four generated players, with the first as host, and a fixed
    /// question. It then runs the same StartRoundWithVoice as the live path. It returns before
    /// creating anything if progressBarFill is unassigned.
    /// </summary>
    private void StartTestMode()
    {
        allGameAnswers.Clear();
        currentRoundAnswers.Clear();
        answersRevealVoicePlayed = false;
        
        if (progressBarFill == null)
        {
            Debug.LogError("❌ progressBarFill = null!");
            return;
        }

        currentRound = 1;
        currentSubRound = 1;
        playersCount = 4;
        
        playerStates.Clear();
        // Generated ids run from test_player_1 to test_player_4. Only player 1 has isHost set.
        for (int i = 1; i <= playersCount; i++)
        {
            PlayerGameState player = new PlayerGameState();
            player.playerId = $"test_player_{i}";
            player.playerName = $"Игрок{i}";
            player.hasAnswered = false;
            player.hasVoted = false;
            player.isHost = (i == 1);
            playerStates[player.playerId] = player;
        }

        DisplayPlayers();

        QuestionData testData = GetTestQuestion();
        currentQuestion = testData.questionText;
        correctAnswer = testData.correctAnswer;
        currentQuestionVoice = null;

        if (questionText != null)
            questionText.text = currentQuestion;

        if (roundText != null)
            roundText.text = $"РАУНД {currentRound}";

        if (statusText != null)
            statusText.text = "Введите ответ";

        if (progressBarFill != null)
        {
            progressBarFill.fillAmount = 1f;
            progressBarFill.gameObject.SetActive(true);
        }

        if (progressBarRect != null)
        {
            progressBarRect.gameObject.SetActive(true);
        }

        if (roundRoutine != null) StopCoroutine(roundRoutine);
        roundRoutine = StartCoroutine(StartRoundWithVoice());
    }
    
    /// <summary>
    /// Clears the per-sub-round flags, stops the tick, destroys the cards and empties the three
    /// answer lists. It does not reset isVoicePlaying, pendingShowAnswers or currentRoundId, which
    /// StartRoundWithVoice resets.
    /// </summary>
    private void ResetRoundState()
    {
        hasPulseStarted = false;
        votingTimerRunning = false;
        answersRevealVoicePlayed = false;
        
        allAnswersReceived = false;
        isShowingVotes = false;
        isRevealingAnswers = false;
        votingWarningPlayed = false;
        timerRunning = false;
        
        if (timerAudioSource != null && timerAudioSource.isPlaying)
        {
            timerAudioSource.Stop();
        }

        if (answersContainer != null)
        {
            foreach (Transform child in answersContainer)
                Destroy(child.gameObject);
        }

        playerAnswers.Clear();
        currentAnswers.Clear();
        answerCardsToReveal.Clear();
    }

    /// <summary>
    /// Gives each player one of four fixed wrong answers in turn, using index % length. With the
    /// four test players, every answer is different, so ShowAllAnswers builds five cards.
    /// </summary>
    private void CreateTestAnswers()
    {
        playerAnswers.Clear();

        string[] testAnswers = { "Из пара", "Потому что легкий", "Это секрет", "Зависит от погоды" };
        
        int index = 0;
        foreach (var player in playerStates.Values)
        {
            PlayerAnswer answer = new PlayerAnswer();
            answer.playerId = player.playerId;
            answer.playerName = player.playerName;
            answer.answerText = testAnswers[index % testAnswers.Length];
            answer.isCorrect = false;
            playerAnswers.Add(answer);
            index++;
        }
    }

    /// <summary>
    /// Simulates voting in test mode. Each player votes for a random card whose id is not their
    /// own, with half a second between voters. Then the reveal starts. Because the truth card has
    /// the id "correct", it is always one of the choices.
    /// </summary>
    private IEnumerator AutoVotingSimulation()
    {
        yield return new WaitForSeconds(1f);

        List<string> answerIds = currentAnswers.Select(a => a.playerId).ToList();

        foreach (var player in playerStates.Values)
        {
            List<string> availableIds = new List<string>(answerIds);
            // Removing the voter's own id stops a player from voting for a card they authored.
            // This only covers the first author of a merged card.
            availableIds.Remove(player.playerId);

            if (availableIds.Count > 0)
            {
                string randomAnswerId = availableIds[Random.Range(0, availableIds.Count)];
                AnswerDisplay targetAnswer = currentAnswers.FirstOrDefault(a => a.playerId == randomAnswerId);

                if (targetAnswer != null)
                {
                    targetAnswer.voters.Add(player.playerName);
                    targetAnswer.voteCount++;
                    player.hasVoted = true;
                }

                yield return new WaitForSeconds(0.5f);
            }
        }
        
        DisplayPlayers();
        yield return new WaitForSeconds(1f);

        StartShowingVotes();
    }
    
    /// <summary>
    /// Makes sure currentRoundId is known before the answers and votes are used. If it is already
    /// known, it returns at once. Otherwise it polls the room's rounds up to 15 times with half a
    /// second between tries, which is at least 7.5 seconds.
    /// </summary>
    private IEnumerator EnsureRoundIdExists()
    {
        if (currentRoundId != 0) yield break;

        bool found = false;
        int retries = 0;
        const int maxRetries = 15;

        while (!found && retries < maxRetries)
        {
            retries++;

            yield return new WaitForSeconds(0.5f);

            bool completed = false;

            // The callbacks run later, from the client's own coroutine. The completed flag and
            // WaitUntil keep each attempt to one request in flight.
            StartCoroutine(supabaseClient.Get<RoundDataSupabase>("rounds", 
                (rounds) =>
                {
                    if (rounds != null && rounds.Count > 0)
                    {
                        // Looks for an exact match on room, round and sub-round first. If there is
                        // none, it takes the room's row with the highest id. That row can belong
                        // to another sub-round if this sub-round's insert has not landed yet.
                        var targetRound = rounds.Find(r => 
                            r.room_id == roomCode && 
                            r.round_number == currentRound && 
                            r.sub_round_number == currentSubRound);

                        if (targetRound != null)
                        {
                            currentRoundId = targetRound.id;
                            found = true;
                        }
                        else
                        {
                            var lastRound = rounds.OrderByDescending(r => r.id).FirstOrDefault();
                            if (lastRound != null)
                            {
                                currentRoundId = lastRound.id;
                                found = true;
                            }
                        }
                    }
                    
                    completed = true;
                }, 
                (error) =>
                {
                    Debug.LogError($"❌ Ошибка поиска ID раунда: {error}");
                    completed = true;
                },
                $"room_id=eq.{roomCode}"));
            yield return new WaitUntil(() => completed);
        }

        if (!found)
        {
            Debug.LogError($"❌ Не удалось найти ID раунда после {maxRetries} попыток!");
        }
    }

    /// <summary>
    /// Moves from answering to voting. It resets vote flags, moves the question up, creates and
    /// animates the cards, and plays the reveal voice. Then it starts the voting timer and saves
    /// the answers so players can vote on them. Finally it waits until the timer or the vote
    /// monitor closes voting.
    /// </summary>
    private IEnumerator ShowCardsAndStartVoting()
    {
        if (progressBarFill != null)
        {
            progressBarFill.gameObject.SetActive(false);
        }

        if (progressBarRect != null)
        {
            progressBarRect.gameObject.SetActive(false);
        }

        foreach (PlayerGameState player in playerStates.Values)
        {
            player.hasVoted = false;
        }

        DisplayPlayers();

        if (progressBarFill != null)
        {
            progressBarFill.gameObject.SetActive(true);

            RectTransform barRect = progressBarFill.GetComponent<RectTransform>();
            if (barRect != null)
            {
                // 1758 is the full bar width. Both timer updates use it as 100%, for example 50%
                // time left targets 879.
                barRect.sizeDelta = new Vector2(1758f, barRect.sizeDelta.y);
            }

            progressBarFill.fillAmount = 1f;

            CanvasGroup progressCanvasGroup = progressBarFill.GetComponent<CanvasGroup>();
            if (progressCanvasGroup == null)
            {
                progressCanvasGroup = progressBarFill.gameObject.AddComponent<CanvasGroup>();
            }
            // The bar starts invisible. AnimateMoveUpForVoting raises its CanvasGroup alpha as the
            // question slides up.
            progressCanvasGroup.alpha = 0f;
        }

        if (progressBarRect != null)
        {
            progressBarRect.gameObject.SetActive(true);
        }

        yield return StartCoroutine(AnimateMoveUpForVoting());
        yield return new WaitForSeconds(0.3f);

        // Создаём карточки через Instantiate (только один раз)
        List<CachedCard> createdCards = new List<CachedCard>();
        
        // Each card is created once here. StartShowingVotes later finds them again as children of
        // answersContainer.
        foreach (AnswerDisplay answer in currentAnswers)
        {
            if (answerCardPrefab == null) continue;

            GameObject card = Instantiate(answerCardPrefab, answersContainer);
            if (card == null) continue;

            CachedCard cached = new CachedCard();
            cached.card = card;
            cached.rect = card.GetComponent<RectTransform>();
            cached.canvasGroup = card.GetComponent<CanvasGroup>();
            if (cached.canvasGroup == null)
                cached.canvasGroup = card.AddComponent<CanvasGroup>();

            TMP_Text[] texts = card.GetComponentsInChildren<TMP_Text>();
            foreach (TMP_Text text in texts)
            {
                // Child texts are found by object name. The answer text is upper-cased, and
                // StartShowingVotes depends on that when it matches cards back to answers with
                // ToUpper.
                if (text.name == "AnswerText")
                {
                    cached.answerText = text;
                    text.text = answer.answerText.ToUpper();
                    text.fontSize = 52;
                }
                else if (text.name == "AuthorText")
                {
                    cached.authorText = text;
                    text.text = answer.isCorrectAnswer
                        ? "✨ ПРАВИЛЬНЫЙ ОТВЕТ ✨"
                        : "👤 " + answer.playerName;
                }
            }

            // The card starts at zero scale and zero alpha with its button disabled.
            // AnimateCachedCardAppear makes it visible.
            cached.canvasGroup.alpha = 0f;
            cached.rect.localScale = Vector3.zero;

            Button button;
            if (card.TryGetComponent<Button>(out button))
                button.interactable = false;

            createdCards.Add(cached);
        }

        PositionCards(createdCards.Select(c => c.card).ToList());

        for (int i = 0; i < createdCards.Count; i++)
        {
            // All appear animations start now, each with its own delay of index × 0.4 seconds, so
            // they run in parallel and finish one after another.
            StartCoroutine(AnimateCachedCardAppear(createdCards[i], i * 0.4f));
        }

        // The wait covers the last card. For example, with 5 cards the last starts at 1.6 s and
        // ends at 2.0 s, and the total wait is 5 × 0.4 + 0.5 = 2.5 s.
        float totalDelay = (createdCards.Count * 0.4f) + 0.5f;
        yield return new WaitForSeconds(totalDelay);

        // Uses the voice bank if it has reveal lines, then the single legacy clip (waiting for its
        // length), and otherwise a silent 2-second pause.
        if (voiceBank != null && voiceBank.answersRevealVoices.Length > 0)
        {
            yield return voicePlayer.PlayRandom(voiceBank.answersRevealVoices);
        }
        else if (answersRevealVoice != null)
        {
            cachedAudioSource.PlayOneShot(answersRevealVoice);
            yield return new WaitForSeconds(answersRevealVoice.length);
        }
        else
        {
            yield return new WaitForSeconds(2f);
        }

        if (statusText != null)
            statusText.text = "ГОЛОСУЙТЕ!";

        // The voting countdown starts only after the cards and voice have finished. From here,
        // UpdateVotingTimerAndProgressBar drives the bar.
        votingTimer = votingTime;
        votingTimerRunning = true;
        votingWarningPlayed = false;

        StartVotingTimerTick();

        if (!testMode)
        {
            // The answer rows need a round id, and votes reference them, so the id is waited for
            // first. If it is still 0, vote monitoring starts anyway so voting can still end.
            yield return StartCoroutine(EnsureRoundIdExists());

            if (currentRoundId != 0)
            {
                SaveAnswersToSupabase(currentAnswers);
            }
            else
            {
                Debug.LogError("❌ Нет ID раунда! Ответы не сохранены.");
                StartCoroutine(MonitorVotesFromSupabase());
            }
        }
        else
        {
            StartCoroutine(SimulateVoting());
        }

        // The loop ends when the voting timer runs out (Update clears votingTimerRunning) or when
        // ProcessVotes starts the reveal (isShowingVotes).
        while (votingTimerRunning && !isShowingVotes)
        {
            yield return null;
        }

        // Update or the vote monitor may already have started the reveal. Checking again here
        // keeps it to a single start.
        if (!isShowingVotes && !isRevealingAnswers)
        {
            StartShowingVotes();
        }
    }
    
    private IEnumerator SimulateVoting()
    {
        yield return new WaitForSeconds(3f);
        StartShowingVotes();
    }
    
    /// <summary>
    /// Inserts one answers row per wrong-answer card and leaves out the truth card. When every
    /// insert has returned, whether it succeeded or failed, it starts vote monitoring exactly once.
    /// </summary>
    private void SaveAnswersToSupabase(List<AnswerDisplay> answers)
    {
        if (testMode)
        {
            StartCoroutine(SimulateVoting());
            return;
        }

        if (currentRoundId == 0)
        {
            Debug.LogError("❌ currentRoundId = 0! Нельзя сохранять ответы!");
            StartCoroutine(MonitorVotesFromSupabase());
            return;
        }
        
        // Only the truth card uses the id "correct", so every remaining card is a player's answer.
        // For a merged card, the row carries the first author's id and all names joined.
        var answersToSave = answers.Where(a => a.playerId != "correct").ToList();
        
        if (answersToSave.Count == 0)
        {
            Debug.LogWarning("⚠️ Нет ответов игроков для сохранения!");
            StartCoroutine(MonitorVotesFromSupabase());
            return;
        }
        
        int totalAnswers = answersToSave.Count;
        int savedCount = 0;
        bool hasErrors = false;
        
        foreach (var answer in answersToSave)
        {
            // The JSON is built by hand, with EscapeJson on every string value. is_correct is
            // always false here because the truth card was filtered out.
            string jsonData = $@"{{
                ""round_id"": {currentRoundId},
                ""player_id"": ""{EscapeJson(answer.playerId)}"",
                ""player_name"": ""{EscapeJson(answer.playerName)}"",
                ""answer_text"": ""{EscapeJson(answer.answerText)}"",
                ""is_correct"": {answer.isCorrectAnswer.ToString().ToLower()}
            }}";

            StartCoroutine(supabaseClient.Insert("answers", jsonData,
                (response) => 
                {
                    // Success and failure both count toward the total. The callback that brings
                    // savedCount up to totalAnswers starts the monitor, whichever kind of callback
                    // it is.
                    savedCount++;
                    
                    if (savedCount >= totalAnswers)
                    {
                        StartCoroutine(MonitorVotesFromSupabase());
                    }
                }, 
                (error) => 
                {
                    savedCount++;
                    hasErrors = true;
                    Debug.LogError($"❌ Ошибка сохранения ответа: {error}");
                    
                    if (savedCount >= totalAnswers)
                    {
                        if (hasErrors)
                        {
                            Debug.LogWarning("⚠️ Были ошибки при сохранении, но продолжаем...");
                        }
                        
                        StartCoroutine(MonitorVotesFromSupabase());
                    }
                }
            ));
        }
    }
    
    /// <summary>
    /// Local-bank question source. QuestionManager supplies the next unused index, and -1 means the
    /// bank is exhausted. Either error returns a placeholder question whose correct answer is
    /// "error", so callers always receive an object.
    /// </summary>
    private QuestionData GetQuestionForSubRound()
    {
        if (questionBank == null || questionBank.questions.Count == 0)
        {
            Debug.LogError("❌ QuestionBank не назначен или пуст!");
            return new QuestionData { questionText = "ОШИБКА: Добавьте вопросы в QuestionBank", correctAnswer = "error" };
        }

        int index = QuestionManager.GetNextQuestionIndex();
        
        if (index == -1)
        {
            Debug.LogError("❌❌❌ ВСЕ ВОПРОСЫ ИСПОЛЬЗОВАНЫ!");
            if (questionText != null)
            {
                questionText.text = "ОШИБКА: ВСЕ ВОПРОСЫ ИСПОЛЬЗОВАНЫ!";
            }
            return new QuestionData { questionText = "ОШИБКА: Нет больше вопросов!", correctAnswer = "error" };
        }
        
        QuestionData q = questionBank.questions[index];
        
        currentQuestionVoice = q.questionVoice;
        currentAnswerVoice = q.answerVoice;
        
        if (!testMode && !string.IsNullOrEmpty(roomCode))
        {
            SaveQuestionToSupabase(q);
        }
        
        return q;
    }
    
    /// <summary>
    /// Inserts the rounds row for the current round and sub-round with status "answering". It then
    /// parses the new id from the insert response, and searches by data if the response carries
    /// none. The id arrives asynchronously, and EnsureRoundIdExists waits for it later.
    /// </summary>
    private void SaveQuestionToSupabase(QuestionData question)
    {
        if (testMode) return;

        string jsonData = $@"{{
            ""room_id"": ""{roomCode}"",
            ""round_number"": {currentRound},
            ""sub_round_number"": {currentSubRound},
            ""question"": ""{EscapeJson(question.questionText)}"",
            ""correct_answer"": ""{EscapeJson(question.correctAnswer)}"",
            ""status"": ""answering""
        }}";

        StartCoroutine(supabaseClient.Insert("rounds", jsonData,
            (response) => 
            {
                currentRoundId = ParseRoundIdFromResponse(response);
                
                if (currentRoundId == 0)
                {
                    Debug.LogWarning($"⚠️ Не удалось получить ID из ответа, ищем по данным...");
                    StartCoroutine(FindRoundIdByData());
                }
                
            }, 
            (error) => 
            {
                Debug.LogError($"❌ Ошибка сохранения вопроса: {error}");
            }
        ));
    }
    
    /// <summary>
    /// One lookup by room, round and sub-round. Unlike EnsureRoundIdExists, it does not retry and
    /// does not fall back to the latest row. If nothing matches, it logs a warning and leaves
    /// currentRoundId at 0.
    /// </summary>
    private IEnumerator FindRoundIdByData()
    {
        bool completed = false;

        StartCoroutine(supabaseClient.Get<RoundDataSupabase>("rounds",
            (rounds) =>
            {
                if (rounds != null && rounds.Count > 0)
                {
                    var targetRound = rounds.Find(r => 
                        r.room_id == roomCode && 
                        r.round_number == currentRound && 
                        r.sub_round_number == currentSubRound);
                    
                    if (targetRound != null)
                    {
                        currentRoundId = targetRound.id;
                    }
                    else
                    {
                        Debug.LogWarning($"⚠️ Не удалось найти ID для раунда {currentRound}.{currentSubRound}");
                    }
                }
                completed = true;
            },
            (error) =>
            {
                Debug.LogError($"❌ Ошибка поиска ID раунда: {error}");
                completed = true;
            },
            $"room_id=eq.{roomCode}"));

        yield return new WaitUntil(() => completed);
    }
    
    private QuestionData GetTestQuestion()
    {
        return new QuestionData
        {
            questionText = "Сколько весит облако?",
            correctAnswer = "500 тонн"
        };
    }
    
    /// <summary>
    /// Clears the board, shows the game-over text, hides the progress bar, waits 3 seconds and
    /// returns to the Lobby scene. It uses the fade transition when a FadeTransition instance
    /// exists.
    /// </summary>
    private IEnumerator ShowFinalResults()
    {
        if (answersContainer != null)
        {
            foreach (Transform child in answersContainer)
                Destroy(child.gameObject);
        }
        
        if (questionText != null)
            questionText.text = "ИГРА ОКОНЧЕНА!";
        
        if (statusText != null)
            statusText.text = "ИГРА ОКОНЧЕНА!";
        
        if (progressBarFill != null)
        {
            progressBarFill.gameObject.SetActive(false);
        }
        
        if (progressBarRect != null)
        {
            progressBarRect.gameObject.SetActive(false);
        }

        yield return new WaitForSeconds(3f);
        
        if (FadeTransition.Instance != null)
        {
            FadeTransition.Instance.FadeToScene("Lobby");
        }
        else
        {
            SceneManager.LoadScene("Lobby");
        }
    }

    /// <summary>
    /// Sets game_state on this room's rooms row and waits for either callback. Errors are logged
    /// and then treated as done. The state is not escaped, and callers pass fixed values such as
    /// "showing_votes" or "round2_3".
    /// </summary>
    public IEnumerator UpdateGameState(string state)
    {
        if (testMode) yield break;

        string jsonData = "{ \"game_state\": \"" + state + "\" }";
        bool completed = false;

        StartCoroutine(supabaseClient.Patch("rooms", roomCode, jsonData, 
            (response) => 
            {
                completed = true;
            }, 
            (error) => 
            {
                Debug.LogError($"❌ Ошибка изменения статуса: {error}");
                completed = true;
            }
        ));

        yield return new WaitUntil(() => completed);
    }
    
    /// <summary>
    /// Replaces playerStates with the room's current player rows and redraws the badges. A null
    /// result keeps the old states. An error is logged and the coroutine still finishes.
    /// </summary>
    public IEnumerator GetPlayersFromSupabase()
    {
        if (testMode) yield break;

        bool completed = false;

        StartCoroutine(supabaseClient.Get<PlayerDataSupabase>("players",
            (playersData) =>
            {
                if (playersData != null)
                {
                    playersCount = playersData.Count;
                    
                    playerStates.Clear();
                    foreach (PlayerDataSupabase player in playersData)
                    {
                        // A row without last_active is read as DateTime.MinValue and treated as
                        // active now, so the player does not start out marked disconnected.
                        System.DateTime lastActive = player.last_active != System.DateTime.MinValue 
                            ? player.last_active 
                            : System.DateTime.UtcNow;
                        
                        playerStates[player.id] = new PlayerGameState
                        {
                            playerId = player.id,
                            playerName = player.name,
                            hasAnswered = false,
                            hasVoted = false,
                            isHost = player.is_host,
                            isDisconnected = player.is_disconnected,
                            lastActive = lastActive
                        };
                    }
                    
                    DisplayPlayers();
                }
                completed = true;
            },
            (error) =>
            {
                Debug.LogError($"❌ Ошибка получения списка игроков: {error}");
                completed = true;
            },
            $"room_id=eq.{roomCode}"));

        yield return new WaitUntil(() => completed);
    }
    
    public IEnumerator UpdatePlayerLastActive(string playerId)
    {
        if (testMode || string.IsNullOrEmpty(playerId)) yield break;

        // The "o" format writes a round-trip ISO 8601 UTC timestamp, which
        // MonitorDisconnectionsFromSupabase later compares with the current UTC time.
        string jsonData = "{ \"last_active\": \"" + System.DateTime.UtcNow.ToString("o") + "\" }";
        bool completed = false;

        StartCoroutine(supabaseClient.Patch("players", playerId, jsonData,
            (response) => { completed = true; },
            (error) =>
            {
                Debug.LogError($"❌ Ошибка обновления активности: {error}");
                completed = true;
            }));

        yield return new WaitUntil(() => completed);
    }
    
    /// <summary>
    /// Loads the next remote question into currentQuestion and correctAnswer, and both voice clips
    /// into their fields. This coroutine returns no value, so on failure it leaves currentQuestion
    /// empty, and StartRoundWithVoice treats that as the error signal.
    /// </summary>
    private IEnumerator GetRemoteQuestion()
    {
        
        if (remoteQuestionBank == null)
        {
            Debug.LogError("❌ RemoteQuestionBank не назначен!");
            yield break;
        }
        
        // The bank loads lazily on first use. If loading fails, the status shows an error and the
        // sub-round ends there.
        if (!remoteQuestionBank.isLoaded)
        {
            
            bool loaded = false;
            yield return remoteQuestionBank.LoadQuestions((success) => {
                loaded = success;
                
            });
            
            if (!loaded)
            {
                Debug.LogError($"❌ Не удалось загрузить вопросы!");
                if (statusText != null)
                {
                    statusText.text = "❌ ОШИБКА ЗАГРУЗКИ ВОПРОСОВ!";
                }
                yield break;
            }
        }
        
        // When QuestionManager has no question order yet, it is built from the bank's size, so
        // indices stay within the remote bank.
        if (!QuestionManager.HasQuestions())
        {
            QuestionManager.ReinitializeRemoteQuestions(remoteQuestionBank.Count);
            
        }
        
        int index = QuestionManager.GetNextQuestionIndex();
        
        // An index of -1 means every question has been used. Instead of starting a question, the
        // game goes to the Winner scene after 2 seconds.
        if (index == -1)
        {
            Debug.LogWarning($"⚠️ ВСЕ ВОПРОСЫ ИСПОЛЬЗОВАНЫ!");
            
            if (statusText != null)
            {
                statusText.text = "🎉 ВСЕ ВОПРОСЫ ЗАВЕРШЕНЫ!";
            }
            if (questionText != null)
            {
                questionText.text = "ИГРА ОКОНЧЕНА!";
            }
            
            yield return new WaitForSeconds(2f);
            
            if (FadeTransition.Instance != null)
            {
                FadeTransition.Instance.FadeToScene("Winner");
            }
            else
            {
                SceneManager.LoadScene("Winner");
            }
            
            yield break;
        }
        
        RemoteQuestionData qData = remoteQuestionBank.GetQuestion(index);
        
        if (qData == null)
        {
            Debug.LogError("❌ Вопрос не найден!");
            yield break;
        }
        
        currentQuestion = qData.questionText;
        correctAnswer = qData.correctAnswer;
        
        bool voiceLoaded = false;
        
        // The question clip and the answer clip are loaded one after the other. Each WaitUntil
        // holds until that clip's callback has run, even if the clip is null.
        yield return remoteQuestionBank.LoadAudioClip(qData.questionVoice, (clip) => {
            currentQuestionVoice = clip;
            voiceLoaded = true;
        });
        yield return new WaitUntil(() => voiceLoaded);
        
        voiceLoaded = false;
        yield return remoteQuestionBank.LoadAudioClip(qData.answerVoice, (clip) => {
            currentAnswerVoice = clip;
            voiceLoaded = true;
        });
        yield return new WaitUntil(() => voiceLoaded);
    }
    /// <summary>
    /// Escapes backslash first, so the backslashes added for quotes and control characters are not
    /// doubled. For example, say "hi" becomes say \"hi\". Null or empty text becomes an empty
    /// string.
    /// </summary>
    private string EscapeJson(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        
        return text
            .Replace("\\", "\\\\")  
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r")
            .Replace("\t", "\\t");
    }
    
    /// <summary>
    /// Reads the new row id from an insert response. It accepts a bare object or a one-element
    /// array. For example, [{"id":42,"question":"…"}] loses its brackets and the pattern captures
    /// 42. An empty response, a missing id, or a number too large for int.Parse (caught) gives 0.
    /// </summary>
    private int ParseRoundIdFromResponse(string response)
    {
        if (string.IsNullOrEmpty(response)) return 0;

        try
        {
            string json = response.Trim();
            
            if (json.StartsWith("["))
            {
                json = json.Substring(1);
            }
            
            if (json.EndsWith("]"))
            {
                json = json.Substring(0, json.Length - 1);
            }
            
            if (string.IsNullOrEmpty(json)) return 0;
            
            var match = Regex.Match(json, @"""id""\s*:\s*(\d+)");
            if (match.Success)
            {
                return int.Parse(match.Groups[1].Value);
            }
            
            return 0;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"⚠️ Ошибка парсинга ID: {e.Message}");
            return 0;
        }
    }
    
    /// <summary>
    /// Runs one sub-round from reset to the end of answering. It resets flags, loads the round's
    /// starting scores on the first sub-round, restores the layout and fetches and saves the
    /// question. It plays the intro, question and time-to-answer voices, then runs the answer timer
    /// until everyone has answered or time is up. In either case it shows the cards.
    /// </summary>
    private IEnumerator StartRoundWithVoice()
    {
        if (!useRemoteQuestions)
        {
            Debug.LogError("❌ Удалённые вопросы отключены! Включаем принудительно...");
            useRemoteQuestions = true;
        }

        if (remoteQuestionBank == null)
        {
            Debug.LogError("❌ RemoteQuestionBank не назначен! Игра не может продолжиться без вопросов!");
            if (statusText != null)
            {
                statusText.text = "❌ ОШИБКА: НЕТ ВОПРОСОВ!";
            }
            yield break;
        }

        // This reset covers more than ResetRoundState. It also resets isVoicePlaying and
        // pendingShowAnswers and sets currentRoundId to 0, so the new sub-round's id must be
        // looked up again.
        isVoicePlaying = false;
        pendingShowAnswers = false;
        hasPulseStarted = false;
        votingTimerRunning = false;
        answersRevealVoicePlayed = false;
        allAnswersReceived = false;
        isShowingVotes = false;
        isRevealingAnswers = false;
        votingWarningPlayed = false;
        timerRunning = false;
        currentRoundId = 0;

        // Очки до раунда — один раз, в начале первого подраунда
        if (currentSubRound == 1)
        {
            playerScoresBeforeRound.Clear();
            yield return StartCoroutine(LoadPlayerScoresFromSupabase());
        }

        foreach (PlayerGameState player in playerStates.Values)
        {
            player.hasAnswered = false;
            player.hasVoted = false;
        }

        DisplayPlayers();
        StopTimerTick();

        // Undoes AnimateMoveUpForVoting from the previous sub-round by snapping to the normal
        // positions recorded in Start.
        if (questionRect != null)
        {
            questionRect.anchoredPosition = questionNormalPosition;
        }

        if (progressBarRect != null)
        {
            progressBarRect.anchoredPosition = progressBarNormalPosition;
        }

        if (progressBarFill != null)
        {
            progressBarFill.gameObject.SetActive(true);

            RectTransform barRect = progressBarFill.GetComponent<RectTransform>();
            if (barRect != null)
            {
                barRect.sizeDelta = new Vector2(1758f, barRect.sizeDelta.y);
            }

            progressBarFill.fillAmount = 1f;

            CanvasGroup progressCanvasGroup = progressBarFill.GetComponent<CanvasGroup>();
            if (progressCanvasGroup == null)
            {
                progressCanvasGroup = progressBarFill.gameObject.AddComponent<CanvasGroup>();
            }
            progressCanvasGroup.alpha = 1f;
        }

        if (progressBarRect != null)
        {
            progressBarRect.gameObject.SetActive(true);
        }

        if (questionRect != null)
        {
            CanvasGroup questionCanvasGroup = questionRect.GetComponent<CanvasGroup>();
            if (questionCanvasGroup != null)
                questionCanvasGroup.alpha = 1f;
        }

        if (answersContainer != null)
        {
            foreach (Transform child in answersContainer)
                Destroy(child.gameObject);
        }

        playerAnswers.Clear();
        currentAnswers.Clear();
        answerCardsToReveal.Clear();

        if (statusText != null)
        {
            statusText.text = "Введите ответ";
            statusText.color = Color.white;
        }

        StartCoroutine(AnimateQuestionAppear());

        if (!testMode)
        {
            // For example, round 2, sub-round 3 publishes "round2_3". The call is not awaited, so
            // the question load starts at once.
            string roundState = $"round{currentRound}_{currentSubRound}";
            StartCoroutine(UpdateGameState(roundState));

            if (useRemoteQuestions && remoteQuestionBank != null)
            {
                currentQuestion = null;
                yield return GetRemoteQuestion();

                // An empty currentQuestion is the only failure signal from GetRemoteQuestion. This
                // covers the bank failing to load, a null question, and the Winner branch.
                if (string.IsNullOrEmpty(currentQuestion))
                {
                    Debug.LogError("❌ Не удалось загрузить удалённый вопрос!");
                    if (statusText != null)
                    {
                        statusText.text = "❌ ОШИБКА ЗАГРУЗКИ ВОПРОСА!";
                    }
                    yield break;
                }

                if (!testMode && !string.IsNullOrEmpty(roomCode) && !string.IsNullOrEmpty(currentQuestion))
                {
                    QuestionData questionToSave = new QuestionData
                    {
                        questionText = currentQuestion,
                        correctAnswer = correctAnswer
                    };
                    SaveQuestionToSupabase(questionToSave);
                }
            }
            else
            {
                Debug.LogError("❌ Удалённые вопросы недоступны! Игра не может продолжиться!");
                if (statusText != null)
                {
                    statusText.text = "❌ ОШИБКА: НЕТ ДОСТУПА К ВОПРОСАМ!";
                }
                yield break;
            }

            if (questionText != null)
                questionText.text = currentQuestion;

            // Deletes answer and vote rows for the currentRoundId in effect at this moment, which
            // was just reset to 0. The call runs without being awaited.
            StartCoroutine(ClearAnswersAndVotes());
        }

        if (roundText != null)
            roundText.text = $"РАУНД {currentRound}";

        float pauseBetween = 0.7f;
        AudioClip[] introVoices;

        // Sub-round 1 of round 1 and sub-round 3 of round 3 have their own intro sets. If a set is
        // null or empty, the general round-start set is used.
        if (currentRound == 1 && currentSubRound == 1)
        {
            introVoices = voiceBank.round1_1_HereIsQuestion;
            if (introVoices == null || introVoices.Length == 0)
                introVoices = voiceBank.roundStartVoices;
        }
        else if (currentRound == 3 && currentSubRound == 3)
        {
            introVoices = voiceBank.round3_3_HereIsQuestion;
            if (introVoices == null || introVoices.Length == 0)
                introVoices = voiceBank.roundStartVoices;
        }
        else
        {
            introVoices = voiceBank.roundStartVoices;
        }

        // isVoicePlaying is raised around each voice line, then CheckPendingAnswers runs after the
        // following pause, so a deferred card display happens between lines rather than over them.
        isVoicePlaying = true;
        yield return voicePlayer.PlayRandom(introVoices);
        isVoicePlaying = false;
        yield return new WaitForSeconds(pauseBetween);
        CheckPendingAnswers();

        if (currentQuestionVoice != null)
        {
            isVoicePlaying = true;
            cachedAudioSource.PlayOneShot(currentQuestionVoice);
            yield return new WaitForSeconds(currentQuestionVoice.length);
            isVoicePlaying = false;
            yield return new WaitForSeconds(pauseBetween);
            CheckPendingAnswers();
        }
        else
        {
            // Without a question clip, the game waits a fixed 10 seconds before the time-to-answer
            // voice, with no pending check.
            yield return new WaitForSeconds(10f);
        }

        isVoicePlaying = true;
        yield return voicePlayer.PlayRandom(voiceBank.timeToAnswerVoices);
        isVoicePlaying = false;
        yield return new WaitForSeconds(pauseBetween);
        CheckPendingAnswers();

        timer = timePerSubRound;
        timerRunning = true;
        warningSoundPlayed = false;
        StartTimerTick();

        // In test mode the whole timer always runs, because no answers arrive. Then fixed answers
        // are made, the cards are shown, and simulated voting starts 2 seconds later.
        if (testMode)
        {
            while (timer > 0f)
            {
                yield return null;
            }

            timerRunning = false;
            StopTimerTick();
            CreateTestAnswers();
            allAnswersReceived = true;
            ShowAllAnswers();
            yield return new WaitForSeconds(2f);
            StartCoroutine(AutoVotingSimulation());
        }
        else
        {
            StartCoroutine(MonitorAnswersFromSupabase());

            // As well as the poll in MonitorAnswersFromSupabase, this loop checks the flags every
            // 0.5 s. A disconnect found by the disconnect monitor lowers the connected count, and
            // that alone can complete the phase without a new answer.
            float forceCheckTimer = 0f;
            while (!allAnswersReceived && timer > 0f)
            {
                forceCheckTimer += Time.deltaTime;
                if (forceCheckTimer >= 0.5f)
                {
                    forceCheckTimer = 0f;
                    int connectedPlayersCount = playerStates.Values.Count(p => !p.isDisconnected);

                    if (playerStates.Values.Count(p => p.hasAnswered) >= connectedPlayersCount && connectedPlayersCount > 0 && !allAnswersReceived)
                    {
                        allAnswersReceived = true;
                        timerRunning = false;
                        StopTimerTick();

                        // If a voice is still playing, showing the cards is deferred as
                        // pendingShowAnswers and the loop exits. CheckPendingAnswers picks it up
                        // later.
                        if (isVoicePlaying)
                        {
                            pendingShowAnswers = true;
                            break;
                        }

                        ShowAllAnswers();
                        break;
                    }
                }
                yield return null;
            }

            timerRunning = false;
            StopTimerTick();

            // Time ran out with answers missing. The cards are built from whatever playerAnswers
            // holds, which can be only the truth card.
            if (!allAnswersReceived)
            {
                allAnswersReceived = true;

                if (isVoicePlaying)
                {
                    pendingShowAnswers = true;
                }
                else
                {
                    ShowAllAnswers();
                }
            }
        }
    }
    
    /// <summary>
    /// One wrong answer from the latest answers poll. ProcessAnswers adds only non-matching
    /// answers, so isCorrect is always false there.
    /// </summary>
    [System.Serializable]
    public class PlayerAnswer
    {
        public string playerId;
        public string playerName;
        public string answerText;
        public bool isCorrect;
    }
    
    /// <summary>
    /// One card author's answer in one sub-round, with its vote count. ProcessVotes updates these
    /// entries, and SaveRoundDataWithLocalScores picks each player's best lie from them.
    /// </summary>
    [System.Serializable]
    public class PlayerRoundAnswer
    {
        public string playerId;
        public string playerName;
        public string answerText;
        public int subRound;
        public int voteCount;
    }

    /// <summary>
    /// One player's final score. SaveFinalDataCoroutine fills and sorts these before building
    /// game_stats.
    /// </summary>
    [System.Serializable]
    public class PlayerFinalStats
    {
        public string playerId;
        public string playerName;
        public int totalScore;
    }

    [System.Serializable]
    public class PlayerScoreData
    {
        public string playerName;
        public string bestLie;
        public int totalScore;
    }

    public class PlayerScore
    {
        public string name;
        public int score;
    }
    
    /// <summary>
    /// currentRoundAnswers holds one entry per author id and sub-round and is cleared when a round
    /// ends. allGameAnswers spans the game, with one entry per author and text, keeping the highest
    /// vote count seen.
    /// </summary>
    private List<PlayerRoundAnswer> currentRoundAnswers = new List<PlayerRoundAnswer>(); 
    private List<PlayerFinalStats> allPlayersStats = new List<PlayerFinalStats>();
    private List<PlayerRoundAnswer> allGameAnswers = new List<PlayerRoundAnswer>();
    
    /// <summary>
    /// One card. playerId is "correct" for the truth card and the first author's id otherwise.
    /// voters holds voter names, and voteCount is recounted from the server on each poll.
    /// </summary>
    [System.Serializable]
    public class AnswerDisplay
    {
        public string answerText;
        public string playerName;
        public bool isCorrectAnswer;
        public string playerId;
        public string letter;
        public int voteCount;
        public List<string> voters = new List<string>();
        /// <summary>
        /// For merged cards, these list every author. CalculateScores pays each id in allPlayerIds,
        /// and falls back to playerId when the list is empty.
        /// </summary>
        public List<string> allPlayerIds = new List<string>();
        public List<string> allPlayerNames = new List<string>();
    }
    
    /// <summary>
    /// Pairs a card object with its answer while StartShowingVotes builds the reveal order.
    /// </summary>
    private class CardDataPair
    {
        public GameObject card;
        public AnswerDisplay answer;
        public RectTransform rect;
    }
    
    /// <summary>
    /// Components looked up once when a card is created, so the appear animation does not call
    /// GetComponent every frame.
    /// </summary>
    private class CachedCard
    {
        public GameObject card;
        public RectTransform rect;
        public CanvasGroup canvasGroup;
        public TMP_Text answerText;
        public TMP_Text authorText;
    }
    
    [System.Serializable]
    public class PlayerGameState
    {
        public string playerId;
        public string playerName;
        public bool hasAnswered;
        public bool hasVoted;
        public bool isHost;
        public bool isDisconnected;
        public System.DateTime lastActive;
    }
        /// <summary>
        /// Builds the round_stats JSON by hand: room id, round number and one object per player.
        /// Strings are escaped, ints and floats use ToString, bools become lowercase true or false,
        /// and any other value becomes "". Keys are written as given.
        /// </summary>
        private string BuildRoundStatsJson(string roomId, int roundNumber, List<Dictionary<string, object>> playerDataList)
    {
        var json = new System.Text.StringBuilder();
        json.Append("{");
        
        // Добавляем обязательные поля
        json.Append("\"room_id\":\"" + EscapeJson(roomId) + "\",");
        json.Append($"\"round_number\":{roundNumber},");
        
        // Добавляем массив player_data
        json.Append("\"player_data\":[");
        
        for (int i = 0; i < playerDataList.Count; i++)
        {
            // A comma goes before every element except the first, both for the players and for the
            // fields inside each one.
            if (i > 0) json.Append(",");
            
            json.Append("{");
            
            // Преобразуем Dictionary в JSON строку
            bool first = true;
            foreach (var kvp in playerDataList[i])
            {
                if (!first) json.Append(",");
                first = false;
                
                json.Append("\"" + kvp.Key + "\":");
                
                // Обрабатываем разные типы значений
                if (kvp.Value is string)
                {
                    json.Append("\"" + EscapeJson(kvp.Value.ToString()) + "\"");
                }
                else if (kvp.Value is int || kvp.Value is float || kvp.Value is double)
                {
                    json.Append(kvp.Value.ToString());
                }
                else if (kvp.Value is bool)
                {
                    json.Append(kvp.Value.ToString().ToLower());
                }
                else
                {
                    json.Append("\"\"");
                }
            }
            
            json.Append("}");
        }
        
        json.Append("]}");
        return json.ToString();
    }


    /// <summary>
    /// Builds the game_stats JSON. Index 0 is taken as the winner, so the list must already be
    /// sorted by score in descending order. With an empty list, the winner fields are left out and
    /// only "allPlayers":[] is written.
    /// </summary>
    private string BuildFinalStatsJson(List<PlayerFinalStats> allPlayersStats)
    {
        var json = new System.Text.StringBuilder();
        json.Append("{");
        
        // Добавляем информацию победителя
        if (allPlayersStats.Count > 0)
        {
            json.Append("\"winnerName\":\"" + EscapeJson(allPlayersStats[0].playerName) + "\",");
            json.Append($"\"winnerScore\":{allPlayersStats[0].totalScore},");
        }
        
        // Добавляем всех игроков
        json.Append("\"allPlayers\":[");
        for (int i = 0; i < allPlayersStats.Count; i++)
        {
            if (i > 0) json.Append(",");
            json.Append("{");
            json.Append("\"name\":\"" + EscapeJson(allPlayersStats[i].playerName) + "\",");
            json.Append($"\"score\":{allPlayersStats[i].totalScore}");
            json.Append("}");
        }
        json.Append("]}");
        
        return json.ToString();
    }
    
    /// <summary>
    /// Builds one summary per player for the finished round (best lie, its votes, round score and
    /// total score) and inserts it into round_stats. Up to five tries are made, each waiting up to
    /// 15 seconds for a reply, with 3 seconds between failed tries.
    /// </summary>
    private IEnumerator SaveRoundDataWithLocalScores()
    {
        if (testMode)
        {
            yield break;
        }

        // Собираем данные обо всех игроках для этого раунда
        List<Dictionary<string, object>> playerDataList = new List<Dictionary<string, object>>();

        foreach (var player in playerStates.Values)
        {
            // Ищем все ответы этого игрока в этом раунде (через все подраунды)
            var playerAnswersInThisRound = currentRoundAnswers.Where(a => a.playerId == player.playerId).ToList();
            
            string bestLieText = "(нет ответа)";
            // Starting at -1 makes even a zero-vote answer count as a first choice. Starting at 99
            // lets any real sub-round win a tie. For example, 2 votes in sub-round 1 and 3 votes
            // in both sub-rounds 2 and 3 picks sub-round 2.
            int bestVoteCount = -1;
            int bestSubRound = 99;
            
            // Выбираем ответ с наибольшим количеством голосов
            // Если несколько с одинаковым количеством голосов - выбираем из самого раннего подраунда
            foreach (var answer in playerAnswersInThisRound)
            {
                if (answer.voteCount > bestVoteCount)
                {
                    bestVoteCount = answer.voteCount;
                    bestLieText = answer.answerText;
                    bestSubRound = answer.subRound;
                }
                else if (answer.voteCount == bestVoteCount && answer.subRound < bestSubRound && bestVoteCount >= 0)
                {
                    bestLieText = answer.answerText;
                    bestSubRound = answer.subRound;
                }
            }
            
            // Если ничего не выбралось, берём из текущих ответов по voteCount
            if (bestVoteCount <= 0)
            {
                var currentPlayerAnswer = currentAnswers
                    .Where(a => a.playerId == player.playerId && !a.isCorrectAnswer && a.voteCount > 0)
                    .OrderByDescending(a => a.voteCount)
                    .FirstOrDefault();
                    
                if (currentPlayerAnswer != null)
                {
                    bestLieText = currentPlayerAnswer.answerText;
                    bestVoteCount = currentPlayerAnswer.voteCount;
                }
            }
            
            // Если всё равно ничего не выбралось, берём хоть какой-то ответ
            if (bestVoteCount <= 0)
            {
                var anyAnswer = currentAnswers
                    .FirstOrDefault(a => a.playerId == player.playerId && !a.isCorrectAnswer);
                    
                if (anyAnswer != null)
                {
                    bestLieText = anyAnswer.answerText;
                    bestVoteCount = anyAnswer.voteCount;
                }
            }
            
            // Если ответ всё ещё не найден, но игрок отвечал на правильный ответ
            if (bestVoteCount <= 0)
            {
                var correctPlayerAnswer = currentAnswers
                    .FirstOrDefault(a => a.playerId == player.playerId && a.isCorrectAnswer);
                    
                if (correctPlayerAnswer != null)
                {
                    bestLieText = correctPlayerAnswer.answerText;
                    bestVoteCount = 0;
                }
            }
            
            // Получаем баллы игрока
            int currentPlayerScore = playerScoresAfterRound.ContainsKey(player.playerId) ? playerScoresAfterRound[player.playerId] : 0;
            int previousPlayerScore = playerScoresBeforeRound.ContainsKey(player.playerId) ? playerScoresBeforeRound[player.playerId] : 0;
            int roundScore = currentPlayerScore - previousPlayerScore;
            
            // Формируем данные для этого игрока
            var playerData = new Dictionary<string, object>
            {
                { "name", player.playerName },
                { "best_lie", bestLieText },
                { "lie_votes", bestVoteCount > 0 ? bestVoteCount : 0 },
                { "round_score", roundScore },
                { "total_score", currentPlayerScore }
            };
            
            playerDataList.Add(playerData);
        }

        // Формируем JSON для отправки в round_stats
        string statsJson = BuildRoundStatsJson(roomCode, currentRound, playerDataList);

        // Сохраняем данные раунда
        bool saved = false;
        int saveRetries = 0;
        int maxRetries = 5;

        while (!saved && saveRetries < maxRetries)
        {
            saveRetries++;
            bool insertCompleted = false;
            
            StartCoroutine(supabaseClient.Insert("round_stats", statsJson,
                (response) => 
                {
                    saved = true;
                    insertCompleted = true;
                },
                (error) => 
                {
                    Debug.LogError($"❌ Ошибка сохранения данных для раунда {currentRound} (попытка {saveRetries}): {error}");
                    insertCompleted = true;
                }
            ));
            
            float timeout = 15f;
            // Each try waits for a callback or 15 seconds of frame time, whichever comes first. A
            // reply that arrives after the timeout can still set saved.
            while (!insertCompleted && timeout > 0)
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
            
            if (!saved && saveRetries < maxRetries)
            {
                Debug.LogWarning("⏳ Повторная попытка сохранения через 3 секунды...");
                yield return new WaitForSeconds(3f);
            }
        }
    }
    
    /// <summary>
    /// Fades the question in over half a second with an ease-out curve 1 − (1 − t)². For example, t
    /// = 0.5 gives alpha 0.75. Alpha is set to exactly 1 at the end, because the last frame usually
    /// stops short of t = 1.
    /// </summary>
    private IEnumerator AnimateQuestionAppear()
    {
        if (questionRect == null) yield break;

        CanvasGroup canvasGroup = questionRect.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
            canvasGroup = questionRect.gameObject.AddComponent<CanvasGroup>();

        canvasGroup.alpha = 0f;

        float duration = 0.5f;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            float t = elapsed / duration;
            float curve = 1 - Mathf.Pow(1 - t, 2);
            canvasGroup.alpha = Mathf.Lerp(0f, 1f, curve);
            elapsed += Time.deltaTime;
            yield return null;
        }

        canvasGroup.alpha = 1f;
    }
    
    
    /// <summary>
    /// Slides the question and progress bar from where they are now to the up positions over 0.6 s
    /// with SmoothStep, and fades the bar's alpha in along the same curve. The final values are set
    /// exactly after the loop.
    /// </summary>
    private IEnumerator AnimateMoveUpForVoting()
    {
        float duration = 0.6f;
        float elapsed = 0f;

        Vector2 questionStart = questionRect != null ? questionRect.anchoredPosition : questionNormalPosition;
        Vector2 questionEnd = questionUpPosition;
        Vector2 progressStart = progressBarRect != null ? progressBarRect.anchoredPosition : progressBarNormalPosition;
        Vector2 progressEnd = progressBarUpPosition;

        if (progressBarFill != null)
        {
            progressBarFill.gameObject.SetActive(true);
            RectTransform barRect = progressBarFill.GetComponent<RectTransform>();
            if (barRect != null)
            {
                barRect.sizeDelta = new Vector2(1758f, barRect.sizeDelta.y);
            }
            progressBarFill.fillAmount = 1f;

            CanvasGroup progressCanvasGroup = progressBarFill.GetComponent<CanvasGroup>();
            if (progressCanvasGroup == null)
            {
                progressCanvasGroup = progressBarFill.gameObject.AddComponent<CanvasGroup>();
            }
            progressCanvasGroup.alpha = 0f;
        }

        if (progressBarRect != null)
        {
            progressBarRect.gameObject.SetActive(true);
        }

        while (elapsed < duration)
        {
            float t = elapsed / duration;
            float curve = Mathf.SmoothStep(0f, 1f, t);

            if (questionRect != null)
                questionRect.anchoredPosition = Vector2.Lerp(questionStart, questionEnd, curve);

            if (progressBarRect != null)
                progressBarRect.anchoredPosition = Vector2.Lerp(progressStart, progressEnd, curve);

            if (progressBarFill != null)
            {
                CanvasGroup progressCanvasGroup = progressBarFill.GetComponent<CanvasGroup>();
                if (progressCanvasGroup != null)
                    progressCanvasGroup.alpha = curve;
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        if (questionRect != null)
            questionRect.anchoredPosition = questionEnd;

        if (progressBarRect != null)
            progressBarRect.anchoredPosition = progressEnd;

        if (progressBarFill != null)
        {
            CanvasGroup progressCanvasGroup = progressBarFill.GetComponent<CanvasGroup>();
            if (progressCanvasGroup != null)
                progressCanvasGroup.alpha = 1f;
        }
    }
    
    /// <summary>
    /// Grows one card from zero scale and alpha to full over 0.4 s after its delay. It stops
    /// quietly if the card is destroyed before or during the animation.
    /// </summary>
    private IEnumerator AnimateCachedCardAppear(CachedCard cached, float delay)
    {
        yield return new WaitForSeconds(delay);

        if (cached == null || cached.card == null) yield break;

        float duration = 0.4f;
        float elapsed = 0f;

        Vector3 startScale = Vector3.zero;
        Vector3 endScale = Vector3.one;
        float startAlpha = 0f;
        float endAlpha = 1f;

        while (elapsed < duration)
        {
            if (cached.card == null) yield break;

            float t = elapsed / duration;
            float curve = 1 - Mathf.Pow(1 - t, 2);

            cached.rect.localScale = Vector3.Lerp(startScale, endScale, curve);
            cached.canvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, curve);

            elapsed += Time.deltaTime;
            yield return null;
        }

        if (cached.card != null)
        {
            cached.rect.localScale = Vector3.one;
            cached.canvasGroup.alpha = 1f;
        }
    }

    /// <summary>
    /// Places cards by hand in centred rows. Layout groups are disabled first, because an enabled
    /// group would overwrite the anchoredPosition values set here.
    /// </summary>
    private void PositionCards(List<GameObject> cards)
    {
        if (cards == null || cards.Count == 0) return;

        // Отключаем все Layout Group компоненты, чтобы мы могли контролировать позиции вручную
        VerticalLayoutGroup verticalLayout;
        if (answersContainer.TryGetComponent<VerticalLayoutGroup>(out verticalLayout))
        {
            verticalLayout.enabled = false;
        }

        HorizontalLayoutGroup horizontalLayout;
        if (answersContainer.TryGetComponent<HorizontalLayoutGroup>(out horizontalLayout))
        {
            horizontalLayout.enabled = false;
        }

        GridLayoutGroup gridLayout;
        if (answersContainer.TryGetComponent<GridLayoutGroup>(out gridLayout))
        {
            gridLayout.enabled = false;
        }

        int totalCards = cards.Count;

        // Параметры карточек ответов
        float cardWidth = 500f;
        float cardHeight = 100f;

        // Расстояние между карточками
        float horizontalSpacing = 40f;
        float verticalSpacing = 30f;

        // Определяем распределение карточек по строкам
        // 4 Ответа: 1-3
        // 5 Ответов: 1-3-1
        // 7 Ответов: 3-3-1
        // 8 Ответов: 3-3-2
        List<int> cardsPerRowList = new List<int>();

        if (totalCards == 4)
        {
            cardsPerRowList = new List<int> { 1, 3 };
        }
        else if (totalCards == 5)
        {
            cardsPerRowList = new List<int> { 1, 3, 1 };
        }
        else if (totalCards == 7)
        {
            cardsPerRowList = new List<int> { 3, 3, 1 };
        }
        else if (totalCards == 8)
        {
            cardsPerRowList = new List<int> { 3, 3, 2 };
        }
        else
        {
            // Для остальных случаев: максимум 3 карточки в ряд
            int remaining = totalCards;
            while (remaining > 0)
            {
                int inRow = remaining >= 3 ? 3 : remaining;
                cardsPerRowList.Add(inRow);
                remaining -= inRow;
            }
        }

        // Рассчитываем общую высоту и начальную Y позицию
        float totalHeight = cardsPerRowList.Count * cardHeight + (cardsPerRowList.Count - 1) * verticalSpacing;
        float startY = totalHeight / 2f - cardHeight / 2f;

        int cardIndex = 0;
        float currentY = startY;

        for (int row = 0; row < cardsPerRowList.Count; row++)
        {
            int cardsInRow = cardsPerRowList[row];

            // Рассчитываем ширину строки и начальную X позицию
            float rowWidth = cardsInRow * cardWidth + (cardsInRow - 1) * horizontalSpacing;
            // Each row is centred. For example, 3 cards give a width of 3 × 500 + 2 × 40 = 1580,
            // so startX = −790 + 250 = −540 and the cards sit at −540, 0 and 540.
            float startX = -rowWidth / 2f + cardWidth / 2f;

            for (int col = 0; col < cardsInRow; col++)
            {
                if (cardIndex < cards.Count)
                {
                    RectTransform rect = cards[cardIndex].GetComponent<RectTransform>();

                    // Устанавливаем anchor в центр
                    rect.anchorMin = new Vector2(0.5f, 0.5f);
                    rect.anchorMax = new Vector2(0.5f, 0.5f);
                    rect.pivot = new Vector2(0.5f, 0.5f);

                    // Устанавливаем размер карточки
                    rect.sizeDelta = new Vector2(cardWidth, cardHeight);

                    // Рассчитываем позицию X для текущей карточки
                    float cardX = startX + col * (cardWidth + horizontalSpacing);

                    // Устанавливаем позицию (Y одинаковый для всех карточек в строке)
                    rect.anchoredPosition = new Vector2(cardX, currentY);

                    cardIndex++;
                }
            }

            // Переходим к следующей строке
            currentY -= (cardHeight + verticalSpacing);
        }
    }

    /// <summary>
    /// Counts down the answering timer and eases the bar toward its target width. It plays the
    /// warning once at 15 seconds or less, and at zero stops the timer and publishes
    /// showing_answers. The round coroutine, which watches timer, then shows the cards.
    /// </summary>
    private void UpdateTimerAndProgressBar()
    {
        if (timerRunning && !allAnswersReceived)
        {
            timer -= Time.deltaTime;

            if (progressBarFill != null && progressBarFill.gameObject.activeSelf)
            {
                RectTransform progressRect = progressBarFill.GetComponent<RectTransform>();
                if (progressRect != null)
                {
                    float progress = Mathf.Clamp01(timer / timePerSubRound);
                    float targetWidth = 1758f * progress;
                    // Lerping by Time.deltaTime × 5 moves the bar part of the way each frame, so
                    // it follows the target smoothly. For example, 30 s left of 60 targets 879.
                    progressRect.sizeDelta = new Vector2(Mathf.Lerp(progressRect.sizeDelta.x, targetWidth, Time.deltaTime * 5f), progressRect.sizeDelta.y);
                }
            }

            if (timer <= 15f && timer > 0f && !warningSoundPlayed)
            {
                warningSoundPlayed = true;
                StartCoroutine(PlayWarningSequence());
            }

            if (timer <= 0f && !allAnswersReceived)
            {
                timerRunning = false;
                timer = 0f;
                StopTimerTick();

                // Ответы показывает корутина раунда (в тестовом режиме — после создания тестовых ответов)
                if (!testMode)
                {
                    StartCoroutine(UpdateGameState("showing_answers"));
                }
            }
        }
    }
    
    /// <summary>
    /// Counts down the voting timer, eases the bar, and adds a shake in the last 15 seconds. At
    /// zero it publishes showing_votes and starts the reveal, unless a reveal is already in
    /// progress.
    /// </summary>
    private void UpdateVotingTimerAndProgressBar()
    {
        if (votingTimerRunning && !isShowingVotes)
        {
            votingTimer -= Time.deltaTime;

            if (votingTimer <= 15f && votingTimer > 0f && !votingWarningPlayed)
            {
                votingWarningPlayed = true;
                StartCoroutine(PlayVotingWarningSequence());
            }

            if (progressBarFill != null && progressBarFill.gameObject.activeSelf)
            {
                RectTransform progressRect = progressBarFill.GetComponent<RectTransform>();
                if (progressRect != null)
                {
                    float progress = Mathf.Clamp01(votingTimer / votingTime);
                    float targetWidth = 1758f * progress;
                    float baseWidth = Mathf.Lerp(progressRect.sizeDelta.x, targetWidth, Time.deltaTime * 5f);
                    
                    float finalWidth = baseWidth;
                    if (votingTimer <= 15f && votingTimer > 0f)
                    {
                        // The shake grows from 0.3 at 15 s to 1 at 0 s, with a width offset of up
                        // to 15 × intensity and a sine of 8 rad/s. For example, at 7.5 s the
                        // intensity is 0.65 and the amplitude 9.75. The width never goes below 0.
                        float intensity = Mathf.Lerp(0.3f, 1f, 1f - (votingTimer / 15f));
                        float shakeAmount = 15f * intensity;
                        float frequency = 8f;
                        float shake = Mathf.Sin(Time.time * frequency) * shakeAmount;
                        finalWidth = Mathf.Max(0f, baseWidth + shake);
                    }
                    
                    progressRect.sizeDelta = new Vector2(finalWidth, progressRect.sizeDelta.y);
                }
            }

            if (votingTimer <= 0f)
            {
                votingTimerRunning = false;
                StopTimerTick();

                if (!testMode)
                {
                    StartCoroutine(UpdateGameState("showing_votes"));
                }

                if (!isShowingVotes && !isRevealingAnswers)
                {
                    StartShowingVotes();
                }
            }
        }
    }
    
    /// <summary>
    /// Plays the warning sound, then the hurry voice half a second later. Either clip may be
    /// missing, and without the warning sound the voice plays at once. The voting version does the
    /// same.
    /// </summary>
    private IEnumerator PlayWarningSequence()
    {
        if (timerWarningSound != null)
        {
            cachedAudioSource.PlayOneShot(timerWarningSound, 0.8f);
            yield return new WaitForSeconds(0.5f);
        }

        if (hurryVoice != null)
        {
            cachedAudioSource.PlayOneShot(hurryVoice, 0.9f);
        }
    }
    
    private IEnumerator PlayVotingWarningSequence()
    {
        if (timerWarningSound != null)
        {
            cachedAudioSource.PlayOneShot(timerWarningSound, 0.8f);
            yield return new WaitForSeconds(0.5f);
        }

        if (hurryVoice != null)
        {
            cachedAudioSource.PlayOneShot(hurryVoice, 0.9f);
        }
    }

    /// <summary>
    /// Adds the looping tick source the first time it is needed, at half volume, and restarts the
    /// tick from the beginning on every call. The voting version shares the same source.
    /// </summary>
    private void StartTimerTick()
    {
        if (timerTickTrack != null)
        {
            if (timerAudioSource == null)
            {
                timerAudioSource = gameObject.AddComponent<AudioSource>();
                timerAudioSource.loop = true;
                timerAudioSource.volume = 0.5f;
            }
            timerAudioSource.clip = timerTickTrack;
            timerAudioSource.Play();
        }
    }
    
    private void StartVotingTimerTick()
    {
        if (timerTickTrack != null)
        {
            if (timerAudioSource == null)
            {
                timerAudioSource = gameObject.AddComponent<AudioSource>();
                timerAudioSource.loop = true;
                timerAudioSource.volume = 0.5f;
            }
            timerAudioSource.clip = timerTickTrack;
            timerAudioSource.Play();
        }
    }

    private void StopTimerTick()
    {
        if (timerAudioSource != null && timerAudioSource.isPlaying)
        {
            timerAudioSource.Stop();
        }
    }
    
    /// <summary>
    /// Polls this round's answer rows every half second until the answering phase ends or the timer
    /// runs out. It first waits for the round id the filter needs. Each poll waits for its reply,
    /// so requests never overlap.
    /// </summary>
    private IEnumerator MonitorAnswersFromSupabase()
    {
        if (testMode) yield break;
        yield return StartCoroutine(EnsureRoundIdExists());

        while (!allAnswersReceived && timer > 0)
        {
            yield return new WaitForSeconds(0.5f);

            bool completed = false;

            StartCoroutine(supabaseClient.Get<AnswerDataSupabase>("answers",
                (answersData) =>
                {
                    if (answersData != null)
                    {
                        ProcessAnswers(answersData);
                    }
                    completed = true;
                },
                (error) =>
                {
                    Debug.LogWarning($"⚠️ Ошибка получения ответов: {error}");
                    completed = true;
                },
                $"round_id=eq.{currentRoundId}"));

            yield return new WaitUntil(() => completed);
        }
    }

    /// <summary>
    /// Polls this round's vote rows every half second until the reveal starts or voting time runs
    /// out. If neither ProcessVotes nor the timer has started the reveal by then, it starts it.
    /// </summary>
    private IEnumerator MonitorVotesFromSupabase()
    {
        if (testMode) yield break;

        while (!isShowingVotes && votingTimer > 0f)
        {
            yield return new WaitForSeconds(0.5f);

            bool completed = false;

            StartCoroutine(supabaseClient.Get<VoteDataSupabase>("votes",
                (votesData) =>
                {
                    if (votesData != null)
                    {
                        ProcessVotes(votesData);
                    }
                    completed = true;
                },
                (error) =>
                {
                    Debug.LogWarning($"⚠️ Ошибка получения голосов: {error}");
                    completed = true;
                },
                $"round_id=eq.{currentRoundId}"));

            yield return new WaitUntil(() => completed);
        }

        if (!isShowingVotes && !isRevealingAnswers)
        {
            StartShowingVotes();
        }
    }

    /// <summary>
    /// Recounts all votes from the full list on every poll. It resets voted flags and card tallies
    /// before counting again, so repeated polls do not double-count. It also records vote counts
    /// for best-lie tracking, and closes voting once the number of vote rows reaches the connected
    /// player count.
    /// </summary>
    private void ProcessVotes(List<VoteDataSupabase> votesData)
    {
        // Votes that arrive before any card exists are ignored, so there is no card to tally them
        // on.
        if (!isShowingVotes && currentAnswers.Count == 0)
        {
            return;
        }

        foreach (PlayerGameState player in playerStates.Values)
        {
            player.hasVoted = false;
        }

        foreach (VoteDataSupabase vote in votesData)
        {
            string voterId = vote.voter_id;
            if (playerStates.ContainsKey(voterId))
            {
                playerStates[voterId].hasVoted = true;
            }
        }

        DisplayPlayers();

        foreach (AnswerDisplay answer in currentAnswers)
        {
            answer.voters.Clear();
            answer.voteCount = 0;
        }

        foreach (VoteDataSupabase vote in votesData)
        {
            string votedForId = vote.voted_for_id;
            string voterName = vote.voter_name;

            // A vote is matched by voted_for_id to a card's playerId, which is "correct" for the
            // truth card and the first author's id for a lie. A vote whose target matches no card
            // is dropped.
            AnswerDisplay targetAnswer = currentAnswers.FirstOrDefault(a => a.playerId == votedForId);
            if (targetAnswer != null)
            {
                targetAnswer.voters.Add(voterName);
                targetAnswer.voteCount++;
            }
        }

        foreach (AnswerDisplay answer in currentAnswers)
        {
            if (!answer.isCorrectAnswer)
            {
                // One entry per author and sub-round, overwritten on every poll, so it ends up
                // with the last count seen.
                PlayerRoundAnswer roundAnswer = currentRoundAnswers.FirstOrDefault(a => a.playerId == answer.playerId && a.subRound == currentSubRound);
                if (roundAnswer != null)
                {
                    roundAnswer.voteCount = answer.voteCount;
                }
                else
                {
                    currentRoundAnswers.Add(new PlayerRoundAnswer
                    {
                        playerId = answer.playerId,
                        playerName = answer.playerName,
                        answerText = answer.answerText,
                        subRound = currentSubRound,
                        voteCount = answer.voteCount
                    });
                }
            }
        }

        foreach (AnswerDisplay answer in currentAnswers)
        {
            if (!answer.isCorrectAnswer)
            {
                PlayerRoundAnswer gameAnswer = allGameAnswers.FirstOrDefault(a => a.playerId == answer.playerId && a.answerText == answer.answerText);
                if (gameAnswer != null)
                {
                    // The game-wide entry keeps only the highest count seen for the same author
                    // and text, with the sub-round where that count happened.
                    if (answer.voteCount > gameAnswer.voteCount)
                    {
                        gameAnswer.voteCount = answer.voteCount;
                        gameAnswer.subRound = currentSubRound;
                    }
                }
                else
                {
                    allGameAnswers.Add(new PlayerRoundAnswer
                    {
                        playerId = answer.playerId,
                        playerName = answer.playerName,
                        answerText = answer.answerText,
                        subRound = currentSubRound,
                        voteCount = answer.voteCount
                    });
                }
            }
        }

        int connectedPlayersCount = playerStates.Values.Count(p => !p.isDisconnected);

        // Completion counts vote rows, not distinct voters. For example, with 4 connected players,
        // 4 rows close voting at once and stop the timer.
        if (votesData.Count >= connectedPlayersCount && connectedPlayersCount > 0 && !isShowingVotes && !isRevealingAnswers)
        {
            votingTimerRunning = false;
            StopTimerTick();

            if (this != null && gameObject != null)
            {
                StartCoroutine(UpdateGameState("showing_votes"));
            }

            StartShowingVotes();
        }
    }

    /// <summary>
    /// Rebuilds every player badge from playerStates. Disconnected players get a dark red name.
    /// During voting, white means voted, and otherwise white means answered. The default colour
    /// marks everyone else.
    /// </summary>
    private void DisplayPlayers()
    {
        if (playersContainer == null || playerBadgePrefab == null) return;
        
        foreach (Transform child in playersContainer)
        {
            Destroy(child.gameObject);
        }

        Color disconnectedColor = new Color(0.6f, 0.1f, 0.1f, 1f);
        
        foreach (var player in playerStates.Values)
        {
            GameObject badge = Instantiate(playerBadgePrefab, playersContainer);
            TMP_Text playerText = badge.GetComponentInChildren<TMP_Text>();
            
            if (playerText != null)
            {
                playerText.text = player.playerName;
                
                if (player.isDisconnected)
                {
                    playerText.color = disconnectedColor;
                }
                else if (votingTimerRunning && !isShowingVotes)
                {
                    playerText.color = player.hasVoted ? answeredPlayerColor : defaultPlayerColor;
                }
                else
                {
                    playerText.color = player.hasAnswered ? answeredPlayerColor : defaultPlayerColor;
                }
            }
        }

        // Forces the layout to rebuild now, so the new badges are placed in this frame rather than
        // the next.
        LayoutRebuilder.ForceRebuildLayoutImmediate(playersContainer as RectTransform);
    }
    
    private void StartDisconnectMonitor()
    {
        if (testMode) return;
        
        StartCoroutine(MonitorDisconnectionsFromSupabase());
    }
    
    /// <summary>
    /// Every 10 seconds, re-reads the room's players and marks anyone whose last_active is more
    /// than 20 seconds old as disconnected. For example, 25 seconds gives disconnected. Only
    /// players already in playerStates are updated. It loops until the room code is empty or the
    /// object is destroyed.
    /// </summary>
    private IEnumerator MonitorDisconnectionsFromSupabase()
    {
        while (true)
        {
            yield return new WaitForSeconds(10f);
            
            if (string.IsNullOrEmpty(roomCode)) yield break;
            
            bool completed = false;
            
            StartCoroutine(supabaseClient.Get<PlayerDataSupabase>("players",
                (playersData) =>
                {
                    if (playersData != null)
                    {
                        System.DateTime now = System.DateTime.UtcNow;
                        
                        foreach (var player in playersData)
                        {
                            string playerId = player.id;
                            
                            System.DateTime lastActive = player.last_active != System.DateTime.MinValue 
                                ? player.last_active 
                                : System.DateTime.UtcNow;
                            
                            System.TimeSpan timeSince = now - lastActive;
                            bool isDisconnected = timeSince.TotalSeconds > 20;
                            
                            if (playerStates.ContainsKey(playerId))
                            {
                                bool wasDisconnected = playerStates[playerId].isDisconnected;
                                playerStates[playerId].isDisconnected = isDisconnected;
                                playerStates[playerId].lastActive = lastActive;
                                
                                if (isDisconnected && !wasDisconnected)
                                {
                                    Debug.LogWarning($"⚠️ Игрок {playerStates[playerId].playerName} отключился!");
                                }
                            }
                        }
                        
                        DisplayPlayers();
                    }
                    completed = true;
                },
                (error) =>
                {
                    Debug.LogError($"❌ Ошибка мониторинга игроков: {error}");
                    completed = true;
                },
                $"room_id=eq.{roomCode}"));
            
            yield return new WaitUntil(() => completed);
        }
    }
    
    /// <summary>
    /// Polls this room's rooms row every 2 seconds until the room code is empty or the object is
    /// destroyed. It logs request errors.
    /// </summary>
    private IEnumerator MonitorRoomState()
    {
        while (true)
        {
            yield return new WaitForSeconds(2f);
            
            if (string.IsNullOrEmpty(roomCode)) yield break;
            
            bool completed = false;
            
            StartCoroutine(supabaseClient.Get<RoomData>("rooms",
                (rooms) =>
                {
                    completed = true;
                },
                (error) =>
                {
                    Debug.LogError($"❌ Ошибка мониторинга комнаты: {error}");
                    completed = true;
                },
                $"id=eq.{roomCode}"));
            
            yield return new WaitUntil(() => completed);
        }
    }
    
    /// <summary>
    /// Keyed by player id. It drives the badges, the answered, voted and connected counts, and the
    /// voter-name-to-id lookup in CalculateScores.
    /// </summary>
    private Dictionary<string, PlayerGameState> playerStates = new Dictionary<string, PlayerGameState>();
    
    private Dictionary<string, int> playerScoresBeforeRound = new Dictionary<string, int>();
    
    /// <summary>
    /// Stores each room player's server score as the baseline for the round. StartRoundWithVoice
    /// clears the map before calling this on sub-round 1.
    /// </summary>
    private IEnumerator LoadPlayerScoresFromSupabase()
    {
        bool completed = false;

        StartCoroutine(supabaseClient.Get<PlayerDataSupabase>("players",
            (playersData) =>
            {
                if (playersData != null)
                {
                    foreach (var player in playersData)
                    {
                        playerScoresBeforeRound[player.id] = player.score;
                    }
                }
                completed = true;
            },
            (error) =>
            {
                Debug.LogError($"❌ Ошибка загрузки очков игроков: {error}");
                completed = true;
            },
            $"room_id=eq.{roomCode}"));

        yield return new WaitUntil(() => completed);
    }
    
    /// <summary>
    /// Deletes answer rows and then vote rows for the current round id, one after the other. A
    /// failed delete is logged and treated as done, so the second delete always runs.
    /// </summary>
    private IEnumerator ClearAnswersAndVotes()
    {
        bool answersCleared = false;

        StartCoroutine(supabaseClient.DeleteWhere("answers", $"round_id=eq.{currentRoundId}",
            () => { answersCleared = true; },
            (error) => 
            {
                Debug.LogWarning($"⚠️ Ошибка очистки ответов: {error}");
                answersCleared = true;
            }
        ));

        yield return new WaitUntil(() => answersCleared);

        bool votesCleared = false;

        StartCoroutine(supabaseClient.DeleteWhere("votes", $"round_id=eq.{currentRoundId}",
            () => { votesCleared = true; },
            (error) => 
            {
                Debug.LogWarning($"⚠️ Ошибка очистки голосов: {error}");
                votesCleared = true;
            }
        ));

        yield return new WaitUntil(() => votesCleared);
    }
    
    private List<GameObject> answerCardsToReveal = new List<GameObject>();

    /// <summary>
    /// Reveals the chosen cards one at a time in the order set by StartShowingVotes, lies with the
    /// fewest votes first and the truth last. Each card flies to the centre, shows its voters and,
    /// for a lie, its author and the points moving to them. The truth card gets its own badge and
    /// voice lines. The card then shrinks back darkened. Each Unity null check ends the coroutine
    /// if the manager or card is destroyed mid-animation.
    /// </summary>
    private IEnumerator RevealAnswersOneByOne()
    {
        
        if (answerCardsToReveal == null || answerCardsToReveal.Count == 0)
        {
            Debug.LogWarning("⚠️ answerCardsToReveal пуст, завершаем показ");
            isRevealingAnswers = false;
            isShowingVotes = false;
            StartCoroutine(NextSubRoundAfterDelay());
            yield break;
        }
        if (currentAnswers == null || currentAnswers.Count == 0)
        {
            Debug.LogWarning("⚠️ currentAnswers пуст, завершаем показ");
            isRevealingAnswers = false;
            isShowingVotes = false;
            StartCoroutine(NextSubRoundAfterDelay());
            yield break;
        }


        bool wasAllFooled = false;

            // currentRevealIndex counts through answerCardsToReveal and currentAnswers together.
            // Only an index below both counts is used.
            while (currentRevealIndex < answerCardsToReveal.Count && 
                currentRevealIndex < currentAnswers.Count)
            {
                if (this == null || gameObject == null) yield break;
                
                if (currentRevealIndex >= currentAnswers.Count) 
                {
                    Debug.LogWarning($"⚠️ currentRevealIndex={currentRevealIndex} >= currentAnswers.Count={currentAnswers.Count}, завершаем");
                    break;
                }
                
                GameObject card = answerCardsToReveal[currentRevealIndex];
                if (card == null) 
                {
                    currentRevealIndex++;
                    continue;
                }

                AnswerDisplay answer = currentAnswers[currentRevealIndex];
                if (answer == null)
                {
                    Debug.LogWarning($"⚠️ answer {currentRevealIndex} is null");
                    currentRevealIndex++;
                    continue;
                }
                // StartShowingVotes keeps only cards with votes or the truth card, so this is
                // normally true. A card without either is skipped without animation.
                bool hasVotes = answer.voteCount > 0 || answer.isCorrectAnswer;
                
                RectTransform rect = card.GetComponent<RectTransform>();
                if (rect == null) 
                {
                    currentRevealIndex++;
                    continue;
                }

                Vector3 originalScale = rect.localScale;
                Vector2 originalPosition = rect.anchoredPosition;
                Vector2 centerPosition = Vector2.zero;
                int originalSiblingIndex = card.transform.GetSiblingIndex();
                float animationDuration = 0.5f;
                Vector3 targetScale = originalScale * 2.2f;

                if (hasVotes)
                {
                    // Moving the card to last sibling draws it above the other cards while it is
                    // enlarged to 2.2× at the centre.
                    card.transform.SetAsLastSibling();
                    
                    if (cardFlySound != null)
                    {
                        cachedAudioSource.PlayOneShot(cardFlySound, 0.7f);
                    }

                    float elapsed = 0f;
                    while (elapsed < animationDuration)
                    {
                        if (this == null || gameObject == null || card == null) yield break;

                        float t = elapsed / animationDuration;
                        float cardCurve = 1 - Mathf.Pow(1 - t, 2);

                        rect.localScale = Vector3.Lerp(originalScale, targetScale, cardCurve);
                        rect.anchoredPosition = Vector2.Lerp(originalPosition, centerPosition, cardCurve);

                        elapsed += Time.deltaTime;
                        yield return null;
                    }

                    if (card != null)
                    {
                        rect.localScale = targetScale;
                        rect.anchoredPosition = centerPosition;
                    }
                }

                if (this == null || gameObject == null || card == null) yield break;

                if (!hasVotes)
                {
                    currentRevealIndex++;
                    continue;
                }

                if (!answer.isCorrectAnswer)
                {
                    int connectedCount = playerStates.Values.Count(p => !p.isDisconnected);
                    
                    // A lie counts as fooling everyone when every connected player except its
                    // author voted for it. For example, with 5 connected players, 4 votes
                    // qualifies. The flag later stops the truth card from playing the "no one
                    // guessed" line.
                    if (answer.voteCount == connectedCount - 1 && connectedCount > 1)
                    {
                        wasAllFooled = true;
                        if (voiceBank != null && voicePlayer != null && voiceBank.allFooledVoices != null && voiceBank.allFooledVoices.Length > 0)
                        {
                            yield return voicePlayer.PlayRandom(voiceBank.allFooledVoices);
                        }
                    }
                }

                yield return new WaitForSeconds(0.5f);
                if (this == null || gameObject == null || card == null) yield break;

                List<GameObject> voterBadges = new List<GameObject>();

                if (voterBadgePrefab != null && answer.voters.Count > 0)
                {
                    if (voteRevealSound != null)
                    {
                        cachedAudioSource.PlayOneShot(voteRevealSound, 0.6f);
                    }

                    int totalVoters = answer.voters.Count;
                    int maxPerRow = 4;
                    
                    float badgeWidth = 300f;
                    float badgeHeight = 65f;
                    float spacing = 20f;
                    
                    // Voter badges go below the card in rows of up to four. For example, 6 voters
                    // give 2 rows (4 and 2), a total height of 2 × 65 + 20 = 150, and startY =
                    // −0.8 × card height − 42.5. A row of four is 1260 wide, starting at x = −480.
                    int rows = Mathf.CeilToInt((float)totalVoters / maxPerRow);
                    float startY = -(rect.rect.height * 1.2f);
                    if (rows > 1)
                    {
                        float totalRowsHeight = rows * badgeHeight + (rows - 1) * spacing;
                        startY = -(rect.rect.height * 0.8f) - (totalRowsHeight - badgeHeight) / 2f;
                    }

                    int currentVoterIdx = 0;
                    for (int row = 0; row < rows; row++)
                    {
                        int badgesInRow = Mathf.Min(maxPerRow, totalVoters - currentVoterIdx);
                        float rowWidth = badgesInRow * badgeWidth + (badgesInRow - 1) * spacing;
                        float startX = -rowWidth / 2f + badgeWidth / 2f;
                        float currentY = startY - row * (badgeHeight + spacing);
                        
                        for (int v = 0; v < badgesInRow; v++)
                        {
                            if (currentVoterIdx >= totalVoters) break;
                            if (this == null || gameObject == null) yield break;

                            // Badges are parented to the card's container, so their positions
                            // share the coordinate space of the centred card.
                            GameObject voterBadge = Instantiate(voterBadgePrefab, rect.parent);
                            RectTransform voterRect = voterBadge.GetComponent<RectTransform>();

                            voterRect.sizeDelta = new Vector2(badgeWidth, badgeHeight);

                            Image voterImage = voterBadge.GetComponent<Image>();
                            if (voterImage != null)
                            {
                                voterImage.color = new Color(0.0745f, 0.1608f, 0.349f, 1f); 
                            }

                            float x = startX + v * (badgeWidth + spacing);
                            Vector2 voterTargetPos = centerPosition + new Vector2(x, currentY);

                            // Each badge starts 50 units below its place at zero scale, then rises
                            // and grows into place over popupAnimationDuration.
                            voterRect.anchoredPosition = voterTargetPos + new Vector2(0, -50);
                            voterRect.localScale = Vector3.zero;

                            TMP_Text voterText = voterBadge.GetComponentInChildren<TMP_Text>();
                            if (voterText != null)
                            {
                                voterText.text = answer.voters[currentVoterIdx];
                                voterText.fontSize = 32;
                            }

                            float badgeElapsed = 0f;
                            while (badgeElapsed < popupAnimationDuration)
                            {
                                if (this == null || gameObject == null) yield break;

                                float t = badgeElapsed / popupAnimationDuration;
                                float curve = 1 - Mathf.Pow(1 - t, 2);

                                voterRect.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, curve);
                                voterRect.anchoredPosition = Vector2.Lerp(voterTargetPos + new Vector2(0, -50), voterTargetPos, curve);

                                badgeElapsed += Time.deltaTime;
                                yield return null;
                            }

                            voterRect.localScale = Vector3.one;
                            voterRect.anchoredPosition = voterTargetPos;

                            voterBadges.Add(voterBadge);
                            currentVoterIdx++;

                            yield return new WaitForSeconds(0.2f);
                        }
                    }
                }

                yield return new WaitForSeconds(1f);

                GameObject authorBadge = null;
                RectTransform authorRect = null;
                Vector2 authorTargetPos = Vector2.zero;

                // The author badge appears only for a lie that got votes. It is placed 1.4
                // card-heights above the centre, and the points later fly to it.
                if (authorBadgePrefab != null && !answer.isCorrectAnswer && answer.voteCount > 0)
                {
                    if (lieRevealSound != null)
                    {
                        cachedAudioSource.PlayOneShot(lieRevealSound, 1f);
                    }
                    
                    authorBadge = Instantiate(authorBadgePrefab, rect.parent);
                    authorRect = authorBadge.GetComponent<RectTransform>();
                    
                    authorRect.sizeDelta = new Vector2(415f, 80f);
                    
                    authorTargetPos = centerPosition + new Vector2(0, rect.rect.height * 1.4f);
                    authorRect.anchoredPosition = authorTargetPos + new Vector2(0, 50);
                    authorRect.localScale = Vector3.zero;

                    Image authorImage = authorBadge.GetComponent<Image>();
                    if (authorImage != null)
                    {
                        authorImage.color = new Color(0.2f, 0.482f, 0.745f, 1f); 
                    }

                    TMP_Text authorText = authorBadge.GetComponentInChildren<TMP_Text>();
                    if (authorText != null)
                    {
                        authorText.text = $"{answer.playerName} ВРЕТ";
                        authorText.fontSize = 42;
                    }

                    float authorElapsed = 0f;
                    while (authorElapsed < popupAnimationDuration)
                    {
                        if (this == null || gameObject == null) yield break;

                        float t = authorElapsed / popupAnimationDuration;
                        float curve = 1 - Mathf.Pow(1 - t, 2);

                        authorRect.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, curve);
                        authorRect.anchoredPosition = Vector2.Lerp(authorTargetPos + new Vector2(0, 50), authorTargetPos, curve);

                        authorElapsed += Time.deltaTime;
                        yield return null;
                    }

                    authorRect.localScale = Vector3.one;
                    authorRect.anchoredPosition = authorTargetPos;

                    yield return new WaitForSeconds(1f);
                    if (this == null || gameObject == null) yield break;
                }

                if (voterBadges.Count > 0 && answer.voters.Count > 0 && !answer.isCorrectAnswer && authorRect != null)
                {
                    yield return new WaitForSeconds(0.8f);
                    if (this == null || gameObject == null) yield break;
                    
                    // The displayed amount per voter is 10, 20 or 30 for rounds 1, 2 and 3. This
                    // matches fakeAnswerPoints in CalculateScores for those rounds. The animation
                    // only shows points; CalculateScores is what awards them.
                    int totalToTransfer = currentRound == 1 ? 10 : (currentRound == 2 ? 20 : 30);
                    
                    for (int i = 0; i < voterBadges.Count; i++)
                    {
                        if (this == null || gameObject == null) yield break;

                        GameObject voterBadge = voterBadges[i];
                        RectTransform voterRect = voterBadge.GetComponent<RectTransform>();
                        TMP_Text voterText = voterBadge.GetComponentInChildren<TMP_Text>();

                        if (voterText != null)
                        {
                            yield return new WaitForSeconds(0.1f);

                            if (pointsTransformSound != null)
                            {
                                cachedAudioSource.PlayOneShot(pointsTransformSound, 1.2f);
                            }

                            float fadeDuration = 0.3f;
                            float fadeElapsed = 0f;

                            Color originalColor = voterText.color;

                            while (fadeElapsed < fadeDuration)
                            {
                                if (this == null || gameObject == null) yield break;

                                float fadeT = fadeElapsed / fadeDuration;
                                voterText.color = new Color(originalColor.r, originalColor.g, originalColor.b, 1f - fadeT);
                                fadeElapsed += Time.deltaTime;
                                yield return null;
                            }

                            voterText.text = $"+{totalToTransfer}";
                            voterText.fontSize = 48;
                            voterText.color = Color.yellow;
                            voterText.fontStyle = FontStyles.Bold;

                            voterRect.localScale = Vector3.one * 0.5f;

                            float popupDuration = 0.3f;
                            float popupElapsed = 0f;

                            while (popupElapsed < popupDuration)
                            {
                                if (this == null || gameObject == null) yield break;

                                float popupT = popupElapsed / popupDuration;
                                float popupCurve = 1 - Mathf.Pow(1 - popupT, 2);
                                float scale = 0.5f + (popupCurve * 0.5f);

                                voterRect.localScale = Vector3.one * scale;
                                voterText.color = new Color(1f, 1f, 0f, popupT);

                                popupElapsed += Time.deltaTime;
                                yield return null;
                            }

                            voterRect.localScale = Vector3.one;
                            voterText.color = Color.yellow;

                            Vector2 moveStartPos = voterRect.anchoredPosition;
                            Vector2 moveEndPos = authorTargetPos;
                            float moveDuration = 0.5f;
                            float moveElapsed = 0f;

                            if (pointsFlySound != null)
                            {
                                cachedAudioSource.PlayOneShot(pointsFlySound, 0.5f);
                            }

                            // A copy of the voter badge carries the points to the author badge
                            // while the original badge is hidden. After the flight the copy is
                            // destroyed.
                            GameObject flyingPoints = Instantiate(voterBadgePrefab, rect.parent);
                            RectTransform flyingRect = flyingPoints.GetComponent<RectTransform>();

                            flyingRect.sizeDelta = new Vector2(80f, 80f);
                            flyingRect.anchoredPosition = moveStartPos;
                            flyingRect.localScale = Vector3.one;

                            TMP_Text flyingText = flyingPoints.GetComponentInChildren<TMP_Text>();
                            if (flyingText != null)
                            {
                                flyingText.text = $"+{totalToTransfer}";
                                flyingText.fontSize = 56;
                                flyingText.color = Color.yellow;
                                flyingText.fontStyle = FontStyles.Bold;
                            }

                            Image flyingImage = flyingPoints.GetComponent<Image>();
                            if (flyingImage != null)
                            {
                                flyingImage.color = new Color(0.2f, 0.482f, 0.745f, 1f);
                            }

                            voterBadge.SetActive(false);

                            while (moveElapsed < moveDuration)
                            {
                                if (this == null || gameObject == null) yield break;

                                float moveT = moveElapsed / moveDuration;
                                // Ease-in-out quadratic. For example, t = 0.25 gives 0.125 and t =
                                // 0.75 gives 1 − 0.5² / 2 = 0.875. The flying badge also shrinks
                                // from 1 to 0.5 as t goes from 0 to 1.
                                float moveCurve = moveT < 0.5f ? 2 * moveT * moveT : 1 - Mathf.Pow(-2 * moveT + 2, 2) / 2;

                                flyingRect.anchoredPosition = Vector2.Lerp(moveStartPos, moveEndPos, moveCurve);

                                float scaleProgress = 1f - (moveT * 0.5f);
                                flyingRect.localScale = Vector3.one * scaleProgress;

                                moveElapsed += Time.deltaTime;
                                yield return null;
                            }

                            Destroy(flyingPoints);

                            Image voterImageAfter = voterBadge.GetComponent<Image>();
                            if (voterImageAfter != null)
                            {
                                voterImageAfter.color = new Color(0.2f, 0.482f, 0.745f, 1f);
                            }

                            yield return new WaitForSeconds(0.1f);
                            if (this == null || gameObject == null) yield break;
                        }
                    }

                    if (authorRect != null)
                    {
                        if (pointsEarnedSound != null)
                        {
                            cachedAudioSource.PlayOneShot(pointsEarnedSound, 1f);
                        }

                        Vector3 originalAuthorScale = authorRect.localScale;

                        float pulseDur = 0.3f;
                        float pulseEl = 0f;

                        while (pulseEl < pulseDur)
                        {
                            if (this == null || gameObject == null) yield break;

                            float pulseT = pulseEl / pulseDur;
                            // Sin(πt) scales the author badge up to 1.15 at the halfway point and
                            // back to its original scale at the end.
                            float pulseScale = 1f + Mathf.Sin(pulseT * Mathf.PI) * 0.15f;

                            authorRect.localScale = originalAuthorScale * pulseScale;

                            pulseEl += Time.deltaTime;
                            yield return null;
                        }

                        authorRect.localScale = originalAuthorScale;
                    }
                }

                // Truth card: recolours the card, shows a truth badge 1.2 card-heights above the
                // centre, and plays the answer's voice clip. Then a line chosen by how many
                // guessed: none (unless all were fooled), every connected player, or some.
                if (answer.isCorrectAnswer)
                {
                    yield return new WaitForSeconds(1.25f);
                    if (this == null || gameObject == null) yield break;

                    if (truthFanfareSound != null)
                    {
                        cachedAudioSource.PlayOneShot(truthFanfareSound, 1f);
                    }

                    Image cardImage = card.GetComponent<Image>();
                    if (cardImage != null)
                    {
                        cardImage.color = new Color(0.2f, 0.48f, 0.75f, 1f);
                    }

                    GameObject truthBadge = Instantiate(authorBadgePrefab, rect.parent);
                    RectTransform truthRect = truthBadge.GetComponent<RectTransform>();

                    truthRect.sizeDelta = new Vector2(430f, 90f);

                    Vector2 truthEnd = centerPosition + new Vector2(0, rect.rect.height * 1.2f);
                    truthRect.anchoredPosition = truthEnd + new Vector2(0, 50);
                    truthRect.localScale = Vector3.zero;

                    Image truthImage = truthBadge.GetComponent<Image>();
                    if (truthImage != null)
                    {
                        truthImage.color = new Color(0.231f, 0.349f, 0.647f, 1f);
                    }

                    TMP_Text truthText = truthBadge.GetComponentInChildren<TMP_Text>();
                    if (truthText != null)
                    {
                        truthText.text = "ПРАВДА!";
                        truthText.fontSize = 52;
                        truthText.color = Color.yellow;
                    }

                    float truthElapsed = 0f;
                    while (truthElapsed < popupAnimationDuration)
                    {
                        if (this == null || gameObject == null) yield break;

                        float t = truthElapsed / popupAnimationDuration;
                        float popupCurve = 1 - Mathf.Pow(1 - t, 2);

                        truthRect.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, popupCurve);
                        truthRect.anchoredPosition = Vector2.Lerp(truthEnd + new Vector2(0, 50), truthEnd, popupCurve);

                        truthElapsed += Time.deltaTime;
                        yield return null;
                    }

                    truthRect.localScale = Vector3.one;
                    truthRect.anchoredPosition = truthEnd;

                    // The truth badge goes into voterBadges so the shared cleanup below destroys
                    // it.
                    voterBadges.Add(truthBadge);

                    if (currentAnswerVoice != null)
                    {
                        cachedAudioSource.PlayOneShot(currentAnswerVoice);
                        yield return new WaitForSeconds(currentAnswerVoice.length);
                        yield return new WaitForSeconds(0.3f);
                    }

                    int totalConnectedPlayers = playerStates.Values.Count(p => !p.isDisconnected);
                    
                    if (voiceBank != null && voicePlayer != null)
                    {
                        if (answer.voteCount == 0)
                        {
                            if (!wasAllFooled && voiceBank.noOneGuessedVoices != null && voiceBank.noOneGuessedVoices.Length > 0)
                            {
                                yield return voicePlayer.PlayRandom(voiceBank.noOneGuessedVoices);
                            }
                        }
                        else if (answer.voteCount == totalConnectedPlayers)
                        {
                            if (voiceBank.manyGuessedVoices != null && voiceBank.manyGuessedVoices.Length > 0)
                            {
                                yield return voicePlayer.PlayRandom(voiceBank.manyGuessedVoices);
                            }
                        }
                        else
                        {
                            if (voiceBank.someGuessedVoices != null && voiceBank.someGuessedVoices.Length > 0)
                            {
                                yield return voicePlayer.PlayRandom(voiceBank.someGuessedVoices);
                            }
                        }
                    }
                }

                // After a 2-second hold, all badges are destroyed and the card shrinks back over
                // 0.5 s with an ease-in t². It also fades toward the darkened colour so revealed
                // cards stand apart from the rest.
                yield return new WaitForSeconds(2f);
                if (this == null || gameObject == null) yield break;

                float returnElapsed = 0f;
                Color darkenedColor = new Color(0.3f, 0.3f, 0.4f, 1f);
                Color originalCardColor = card.GetComponent<Image>().color;

                if (authorBadge != null)
                {
                    Destroy(authorBadge);
                }
                foreach (var badge in voterBadges)
                {
                    Destroy(badge);
                }

                while (returnElapsed < animationDuration)
                {
                    if (this == null || gameObject == null || card == null) yield break;

                    float t = returnElapsed / animationDuration;
                    float returnCurve = t * t;

                    rect.localScale = Vector3.Lerp(targetScale, originalScale, returnCurve);
                    rect.anchoredPosition = Vector2.Lerp(centerPosition, originalPosition, returnCurve);
                    card.GetComponent<Image>().color = Color.Lerp(originalCardColor, darkenedColor, returnCurve);

                    returnElapsed += Time.deltaTime;
                    yield return null;
                }

                if (card != null)
                {
                    rect.localScale = originalScale;
                    rect.anchoredPosition = originalPosition;
                    // Restores the original sibling order after SetAsLastSibling, so later cards
                    // draw in their original order.
                    card.transform.SetSiblingIndex(originalSiblingIndex);
                }

                currentRevealIndex++;
                yield return new WaitForSeconds(0.3f);

                authorBadge = null;
                authorRect = null;
        }
        isRevealingAnswers = false;
        isShowingVotes = false;
        StartCoroutine(NextSubRoundAfterDelay());
    }
    
    /// <summary>
    /// Waits for the reveal flag to clear, scores the sub-round, hides the bar and restores the
    /// layout. Then it either starts the next sub-round, saves round stats and goes to the
    /// Scoreboard, or saves round and final stats and goes to the Winner scene.
    /// </summary>
    private IEnumerator NextSubRoundAfterDelay()
    {
        while (isRevealingAnswers)
        {
            yield return null;
        }

        yield return new WaitForSeconds(1f);
        
        yield return StartCoroutine(CalculateScores());
        
        yield return new WaitForSeconds(2f);

        if (progressBarFill != null)
        {
            progressBarFill.gameObject.SetActive(false);
        }

        if (progressBarRect != null)
        {
            progressBarRect.gameObject.SetActive(false);
        }

        if (questionRect != null)
        {
            questionRect.anchoredPosition = questionNormalPosition;
        }

        if (progressBarRect != null)
        {
            progressBarRect.anchoredPosition = progressBarNormalPosition;
        }
        
        // For example, with subRoundsPerRound = 3, sub-rounds 1 and 2 restart StartRoundWithVoice.
        // After sub-round 3, the round branches run.
        if (currentSubRound < subRoundsPerRound)
        {
            currentSubRound++;
            if (roundRoutine != null) StopCoroutine(roundRoutine);
            roundRoutine = StartCoroutine(StartRoundWithVoice());
        }
        else if (currentRound < totalRounds)
        {
            yield return StartCoroutine(SaveRoundDataWithLocalScores());
            
            if (!testMode && supabaseClient != null)
            {
                StartCoroutine(UpdateGameState("scoreboard"));
            }
            
            // Per-round data is cleared before the scene change so a new round starts with empty
            // best-lie entries, no baseline scores, and a fresh server score read in
            // CalculateScores.
            currentRoundAnswers.Clear();
            playerScoresBeforeRound.Clear();
            scoresLoadedForRound = false;
            
            // The finished round number goes back to LobbyData. Start reads it when the game scene
            // loads again.
            LobbyData.CurrentRound = currentRound;

            currentAnswers.Clear();
            playerAnswers.Clear();
            
            // Переходим на сцену Scoreboard
            if (FadeTransition.Instance != null)
            {
                FadeTransition.Instance.FadeToScene("Scoreboard");
            }
            else
            {
                SceneManager.LoadScene("Scoreboard");
            }
        }
        else
        {
            yield return StartCoroutine(SaveRoundDataWithLocalScores());
            
            SaveFinalDataToSupabase();

            if (FadeTransition.Instance != null)
            {
                FadeTransition.Instance.FadeToScene("Winner");
            }
            else
            {
                SceneManager.LoadScene("Winner");
            }
        }
    }
    
    
    /// <summary>
    /// Server scores read once per round, then increased locally by each award.
    /// SaveRoundDataWithLocalScores compares them with playerScoresBeforeRound without reading the
    /// server again.
    /// </summary>
    private Dictionary<string, int> playerScoresAfterRound = new Dictionary<string, int>();

    /// <summary>
    /// Awards the sub-round's points on the server. It re-reads this round's votes, loads the score
    /// totals once per round, then pays each truth voter and each lie author. Each award is awaited
    /// before the next.
    /// </summary>
    private IEnumerator CalculateScores()
    {
        if (testMode)
        {
            yield break;
        }

        int correctAnswerPoints = 0;
        int fakeAnswerPoints = 0;

        // Round 1 pays 20 per correct guess and 10 per vote on a lie, round 2 pays 30 and 20, and
        // round 3 pays 40 and 30. Any other round uses the round-1 values.
        switch (currentRound)
        {
            case 1:
                correctAnswerPoints = 20;
                fakeAnswerPoints = 10;
                break;

            case 2:
                correctAnswerPoints = 30;
                fakeAnswerPoints = 20;
                break;

            case 3:
                correctAnswerPoints = 40;
                fakeAnswerPoints = 30;
                break;

            default:
                correctAnswerPoints = 20;
                fakeAnswerPoints = 10;
                break;
        }

        Dictionary<string, List<string>> votesByAnswer = new Dictionary<string, List<string>>();

        bool votesLoaded = false;

        StartCoroutine(supabaseClient.Get<VoteDataSupabase>("votes",
            (votesData) =>
            {
                if (votesData != null)
                {
                    foreach (VoteDataSupabase vote in votesData)
                    {
                        string votedForId = vote.voted_for_id;
                        string voterName = vote.voter_name;

                        if (!votesByAnswer.ContainsKey(votedForId))
                        {
                            votesByAnswer[votedForId] = new List<string>();
                        }
                        votesByAnswer[votedForId].Add(voterName);
                    }
                }
                votesLoaded = true;
            },
            (error) =>
            {
                Debug.LogError($"❌ Ошибка загрузки голосов: {error}");
                votesLoaded = true;
            },
            $"round_id=eq.{currentRoundId}"));

        // Waits for the votes reply or at most 10 seconds. After a timeout, the card tallies from
        // the last ProcessVotes stay in place.
        float timeout = 10f;
        while (!votesLoaded && timeout > 0)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }

        foreach (AnswerDisplay answer in currentAnswers)
        {
            // Only cards still in currentAnswers are re-tallied. After StartShowingVotes, that
            // means the truth card and lies that had votes.
            if (votesByAnswer.ContainsKey(answer.playerId))
            {
                answer.voters = votesByAnswer[answer.playerId];
                answer.voteCount = answer.voters.Count;
            }
        }
        
        if (!scoresLoadedForRound)
        {
            bool scoresLoaded = false;
            Dictionary<string, int> currentScores = new Dictionary<string, int>();

            StartCoroutine(supabaseClient.Get<PlayerDataSupabase>("players",
                (playersData) =>
                {
                    if (playersData != null)
                    {
                        foreach (PlayerDataSupabase player in playersData)
                        {
                            currentScores[player.id] = player.score;
                        }
                    }
                    scoresLoaded = true;
                },
                (error) =>
                {
                    Debug.LogError($"❌ Ошибка загрузки очков: {error}");
                    scoresLoaded = true;
                },
                $"room_id=eq.{roomCode}"));

            timeout = 10f;
            while (!scoresLoaded && timeout > 0)
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
            
            playerScoresAfterRound.Clear();
            foreach (var kvp in currentScores)
            {
                playerScoresAfterRound[kvp.Key] = kvp.Value;
            }
            
            scoresLoadedForRound = true;
        }
        
        foreach (AnswerDisplay answer in currentAnswers)
        {
            if (answer.isCorrectAnswer)
            {
                foreach (string voterName in answer.voters)
                {
                    // Voters are stored by name, so the id is found by the first player with that
                    // name. A name with no match gives a null key and no award.
                    var voterEntry = playerStates.FirstOrDefault(p => p.Value.playerName == voterName);
                    string voterId = voterEntry.Key;

                    if (!string.IsNullOrEmpty(voterId))
                    {
                        if (!playerScoresAfterRound.ContainsKey(voterId))
                        {
                            playerScoresAfterRound[voterId] = 0;
                        }
                        playerScoresAfterRound[voterId] += correctAnswerPoints;

                        yield return StartCoroutine(AddPointsToPlayer(voterId, correctAnswerPoints));
                    }
                }
            }
            else
            {
                // Each author of a lie earns votes × fakeAnswerPoints. For example, in round 2 a
                // merged card with 3 votes pays 3 × 20 = 60 to every author in allPlayerIds.
                int points = answer.voteCount * fakeAnswerPoints;
                if (points > 0)
                {
                    if (answer.allPlayerIds != null && answer.allPlayerIds.Count > 0)
                    {
                        foreach (string authorId in answer.allPlayerIds)
                        {
                            if (!string.IsNullOrEmpty(authorId))
                            {
                                if (!playerScoresAfterRound.ContainsKey(authorId))
                                {
                                    playerScoresAfterRound[authorId] = 0;
                                }
                                playerScoresAfterRound[authorId] += points;

                                yield return StartCoroutine(AddPointsToPlayer(authorId, points));
                            }
                        }
                    }
                    else
                    {
                        if (!playerScoresAfterRound.ContainsKey(answer.playerId))
                        {
                            playerScoresAfterRound[answer.playerId] = 0;
                        }
                        playerScoresAfterRound[answer.playerId] += points;

                        yield return StartCoroutine(AddPointsToPlayer(answer.playerId, points));
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Adds points by reading the player's current score, adding to it, and writing the new total,
    /// for example 120 + 30 gives {"score":150}. It makes up to five attempts. A Get with no reply
    /// in 5 seconds gives up at once, and a Patch waits up to 10 seconds. Zero or negative points
    /// are skipped.
    /// </summary>
    private IEnumerator AddPointsToPlayer(string playerId, int points)
    {
        if (testMode || points <= 0) yield break;
        
        bool completed = false;
        int retryCount = 0;
        int maxRetries = 5;
        
        while (!completed && retryCount < maxRetries)
        {
            retryCount++;
            
            bool gotPlayer = false;
            bool gotScore = false;
            int currentScore = 0;
            
            StartCoroutine(supabaseClient.Get<PlayerDataSupabase>("players",
                (playersData) =>
                {
                    // The filter is the player's id, so at most one row is expected. Its score is
                    // taken as the current total.
                    if (playersData != null && playersData.Count > 0)
                    {
                        currentScore = playersData[0].score;
                        gotScore = true;
                        gotPlayer = true;
                    }
                    else
                    {
                        gotPlayer = true;
                    }
                },
                (error) =>
                {
                    Debug.LogError($"❌ Ошибка получения игрока (попытка {retryCount}): {error}");
                    gotPlayer = true;
                },
                $"id=eq.{playerId}"));
            
            float timeout = 5f;
            while (!gotPlayer && timeout > 0)
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
            
            if (!gotPlayer)
            {
                Debug.LogError($"❌ Не удалось получить игрока {playerId}");
                completed = true;
                yield break;
            }
            
            // Без текущего счёта не записываем: иначе сумма игрока заменится одними новыми очками
            if (!gotScore)
            {
                yield return new WaitForSeconds(1f);
                continue;
            }
            
            int newScore = currentScore + points;
            string jsonData = $"{{ \"score\": {newScore} }}";
            
            bool patched = false;
            
            StartCoroutine(supabaseClient.Patch("players", playerId, jsonData,
                (response) => 
                {
                    patched = true;
                    completed = true;
                }, 
                (error) => 
                {
                    Debug.LogError($"❌ Ошибка обновления очков (попытка {retryCount}): {error}");
                    patched = true;
                }
            ));
            
            timeout = 10f;
            while (!patched && timeout > 0)
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
            
            if (!completed && retryCount < maxRetries)
            {
                Debug.LogWarning($"⏳ Повторная попытка начисления очков для {playerId} через 1 секунду... (попытка {retryCount}/{maxRetries})");
                yield return new WaitForSeconds(1f);
            }
        }
        
        if (!completed)
        {
            Debug.LogError($"❌ НЕ УДАЛОСЬ НАЧИСЛИТЬ ОЧКИ ИГРОКУ {playerId} ПОСЛЕ {maxRetries} ПОПЫТОК!");
        }
    }
    
    /// <summary>
    /// Starts the final save without waiting for it. NextSubRoundAfterDelay loads the Winner scene
    /// right after this call.
    /// </summary>
    private void SaveFinalDataToSupabase()
    {
        if (testMode) return;
        StartCoroutine(SaveFinalDataCoroutine());
    }
    
    /// <summary>
    /// Reads the room's players, sorts them by score in descending order, and inserts the
    /// game_stats row. A Get error, a null result, or an insert reply of either kind all set
    /// completed. Only a request that has not replied within 10 seconds leads to another try.
    /// </summary>
    private IEnumerator SaveFinalDataCoroutine()
    {
        bool completed = false;
        int retries = 0;
        int maxRetries = 5;

        while (!completed && retries < maxRetries)
        {
            retries++;

            StartCoroutine(supabaseClient.Get<PlayerDataSupabase>("players",
                (playersData) =>
                {
                    if (playersData != null)
                    {
                        allPlayersStats.Clear();

                        foreach (PlayerDataSupabase player in playersData)
                        {
                            PlayerFinalStats stats = new PlayerFinalStats
                            {
                                playerId = player.id,
                                playerName = player.name,
                                totalScore = player.score
                            };
                            allPlayersStats.Add(stats);
                        }

                        allPlayersStats = allPlayersStats.OrderByDescending(p => p.totalScore).ToList();
                        
                        string statsJson = BuildFinalStatsJson(allPlayersStats);
                        
                        StartCoroutine(supabaseClient.Insert("game_stats", statsJson,
                            (response) => 
                            {
                                completed = true;
                            },
                            (error) => 
                            {
                                Debug.LogError($"❌ Ошибка сохранения финальных данных (попытка {retries}): {error}");
                                completed = true;
                            }
                        ));
                    }
                    else
                    {
                        completed = true;
                    }
                },
                (error) =>
                {
                    Debug.LogError($"❌ Ошибка загрузки игроков (попытка {retries}): {error}");
                    completed = true;
                },
                $"room_id=eq.{roomCode}"));

            float timeout = 10f;
            while (!completed && timeout > 0)
            {
                timeout -= Time.deltaTime;
                yield return null;
            }

            if (!completed && retries < maxRetries)
            {
                Debug.LogWarning("⏳ Повторная попытка сохранения финальных данных через 2 секунды...");
                yield return new WaitForSeconds(2f);
            }
        }
    }
    
    /// <summary>
    /// Closes voting and builds the reveal order. It runs only once per sub-round. Each card in
    /// answersContainer is paired with its answer, cards with no votes that are not the truth are
    /// dropped, and the rest are ordered. It then starts RevealAnswersOneByOne. With no cards, it
    /// goes straight to NextSubRoundAfterDelay.
    /// </summary>
    private void StartShowingVotes()
    {
        if (isShowingVotes || isRevealingAnswers) 
        {
            return;
        }

        if (currentAnswers.Count == 0)
        {
            Debug.LogWarning("⚠️ currentAnswers пуст, пропускаем показ голосов");
            StartCoroutine(NextSubRoundAfterDelay());
            return;
        }

        isShowingVotes = true;
        votingTimerRunning = false;
        StopTimerTick();
        
        List<CardDataPair> cardDataPairs = new List<CardDataPair>();

        for (int i = 0; i < answersContainer.childCount; i++)
        {
            Transform child = answersContainer.GetChild(i);
            if (child != null && child.gameObject != null)
            {
                CardDataPair pair = new CardDataPair();
                pair.card = child.gameObject;
                pair.rect = child.GetComponent<RectTransform>();
                
                // A card is matched to its answer through the text of its first TMP_Text child
                // compared with the upper-cased answer. If there is no match, the answer at the
                // same index is used, capped at the last one.
                TMP_Text cardText = child.GetComponentInChildren<TMP_Text>();
                string cardTextValue = cardText != null ? cardText.text : "";
                
                pair.answer = currentAnswers.FirstOrDefault(a => 
                    a.answerText.ToUpper() == cardTextValue || a.answerText == cardTextValue);

                if (pair.answer == null && currentAnswers.Count > 0)
                {
                    pair.answer = currentAnswers[Mathf.Min(i, currentAnswers.Count - 1)];
                }

                cardDataPairs.Add(pair);
            }
        }

        var answersWithVotes = cardDataPairs
            .Where(p => p.answer != null && (p.answer.voteCount > 0 || p.answer.isCorrectAnswer))
            .ToList();

        // Lies are sorted by ascending votes, and the truth card's key is int.MaxValue so it goes
        // last. For example, lies with 1 and 3 votes plus the truth give the order 1-vote, 3-vote,
        // truth.
        var sortedByVoteCount = answersWithVotes
            .OrderBy(p => p.answer.isCorrectAnswer ? int.MaxValue : p.answer.voteCount)
            .ThenBy(p => p.answer.voteCount)
            .ToList();

        answerCardsToReveal.Clear();
        // currentAnswers is rebuilt in reveal order, in step with answerCardsToReveal. From here
        // on it no longer holds lies without votes, and CalculateScores and the best-lie fallbacks
        // see only these cards.
        currentAnswers.Clear();
        
        foreach (var pair in sortedByVoteCount)
        {
            answerCardsToReveal.Add(pair.card);
            currentAnswers.Add(pair.answer);
        }

        if (answerCardsToReveal.Count == 0)
        {
            Debug.LogWarning("⚠️ Нет карточек для показа, пропускаем");
            isShowingVotes = false;
            StartCoroutine(NextSubRoundAfterDelay());
            return;
        }

        isRevealingAnswers = true;
        currentRevealIndex = 0;
        revealCoroutine = StartCoroutine(RevealAnswersOneByOne());
    }
}
