/*
 * Creates a room on the backend with a random four-character code, shows the code and the joined
 * players, and moves to the Intro scene once the room's game_state becomes intro. CreateRoom
 * stores the code in LobbyData and in CurrentRoomCode and inserts the room row. On success it
 * starts a single polling coroutine that reads the room, then requests the player list and
 * rebuilds the text, every two seconds. The reset button deletes the room and calls CreateRoom
 * again, which replaces both the code and the polling coroutine. isGameStarted ends the polling
 * and blocks resets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using System;

// --- Основной класс ---
public class LobbyManager : MonoBehaviour
{
    [Header("UI Elements")]
    public TMP_Text roomCodeText;
    public TMP_Text playerListText;
    public TMP_Text hostMessageText;

    [Header("Sound")]
    public AudioSource audioSource;
    public AudioClip gongSound;

    [Header("Reset Button")]
    public UnityEngine.UI.Button resetButton;

    private string roomCode;
    /// <summary>
    /// Holds the same code as LobbyData.RoomCode and is reachable through this class.
    /// </summary>
    public static string CurrentRoomCode;
    private bool isGameStarted = false;

    private List<PlayerData> players = new List<PlayerData>();
    private SupabaseClient supabase;
    private Coroutine roomMonitorCoroutine;
    private bool hasGongPlayed = false;

    void Start()
    {
        hasGongPlayed = false;
        previousGameState = "";

        // Находим AudioSource
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        // Если AudioSource не найден, создаём его программно
        if (audioSource == null && gongSound != null)
        {
            // The source is created only when a gong clip is assigned.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = false;
        }

        // Кнопка Сброса
        if (resetButton != null)
        {
            resetButton.onClick.AddListener(OnResetButtonClick);
        }

        supabase = SupabaseClient.Instance;
        if (supabase == null)
        {
            Debug.LogError("❌ SupabaseClient не найден! Добавьте его на сцену.");
            return;
        }

        // Without SupabaseClient the method returns before CreateRoom, so no code is shown and
        // nothing polls.
        CreateRoom();
    }

    void OnDestroy()
    {
        if (roomMonitorCoroutine != null) StopCoroutine(roomMonitorCoroutine);
    }

    /// <summary>
    /// game_state from the previous poll; the Intro transition fires only when the state changes to
    /// intro, and because it starts empty, a room already in intro on the first poll also triggers
    /// it.
    /// </summary>
    private string previousGameState = "";

    void CreateRoom()
    {
        roomCode = GenerateRoomCode();
        if (roomCodeText != null)
        {
            roomCodeText.text = "Код комнаты: " + roomCode;
        }
        CurrentRoomCode = roomCode;

        // ✅ Сохраняем в статический класс
        LobbyData.RoomCode = roomCode;
        LobbyData.CurrentRound = 1;

        // In this verbatim interpolated string, doubled braces and doubled quotes become literal
        // ones. The row starts in state lobby at round 0 with an empty host and expires one day
        // after creation; both times are UTC in ISO 8601 form.
        string roomData = $@"{{
        ""id"": ""{roomCode}"",
        ""game_state"": ""lobby"",
        ""current_round"": 0,
        ""host_id"": """",
        ""created_at"": ""{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}"",
        ""expires_at"": ""{DateTime.UtcNow.AddDays(1):yyyy-MM-ddTHH:mm:ss.fffZ}""
    }}";

        StartCoroutine(
            supabase.Insert("rooms", roomData,
                (response) => {
                    if (hostMessageText != null)
                    {
                        hostMessageText.text = "Ожидание подключения игроков...";
                    }
                    // Polling starts only after a successful insert; on failure the error text
                    // stays and nothing polls.
                    StartMonitoringRoom();
                },
                (error) => {
                    Debug.LogError("❌ Ошибка создания комнаты: " + error);
                    if (hostMessageText != null)
                    {
                        hostMessageText.text = "❌ Ошибка создания комнаты";
                    }
                })
        );
    }

    void StartMonitoringRoom()
    {
        // Stopping the previous loop first keeps just one poll running after a reset creates a new
        // room.
        if (roomMonitorCoroutine != null) StopCoroutine(roomMonitorCoroutine);
        roomMonitorCoroutine = StartCoroutine(MonitorRoomCoroutine());
    }

    IEnumerator MonitorRoomCoroutine()
    {
        while (!isGameStarted)
        {
            bool completed = false;

            StartCoroutine(
                supabase.Get<RoomData>("rooms",
                    (rooms) => {
                        if (rooms != null && rooms.Count > 0)
                        {
                            string currentState = rooms[0].game_state;

                            // 🔥 ПРОВЕРЯЕМ: игра началась И мы ещё не на сцене Intro
                            if (currentState == "intro" && !isGameStarted && previousGameState != "intro")
                            {
                                PlayGongSound();
                                isGameStarted = true;

                                if (FadeTransition.Instance != null)
                                {
                                    FadeTransition.Instance.FadeToScene("Intro");
                                }
                                else
                                {
                                    SceneManager.LoadScene("Intro");
                                }
                            }

                            previousGameState = currentState;
                        }
                        completed = true;
                    },
                    (error) => {
                        Debug.LogError("❌ Ошибка получения комнаты: " + error);
                        completed = true;
                    },
                    "id=eq." + roomCode)
            );

            // The room check is awaited before the player request, but the player request is not
            // awaited; its result can arrive during the 2 s pause below.
            yield return new WaitUntil(() => completed);

            StartCoroutine(
                supabase.Get<PlayerDataSupabase>("players",
                    (playersData) => {
                        UpdatePlayerList(playersData);
                    },
                    (error) => {
                        Debug.LogError("❌ Ошибка получения игроков: " + error);
                    },
                    "room_id=eq." + roomCode)
            );

            // Once isGameStarted is set, the loop still sends one player request and waits 2 s
            // before it exits.
            yield return new WaitForSeconds(2f);
        }
    }

    void UpdatePlayerList(List<PlayerDataSupabase> playersData)
    {
        players.Clear();
        string list = "";
        int counter = 1;

        foreach (PlayerDataSupabase pData in playersData)
        {
            PlayerData p = new PlayerData
            {
                id = pData.id,
                name = pData.name,
                isHost = pData.is_host,
                score = pData.score
            };
            players.Add(p);
            // Example: a host named Name followed by one more player gives "1. Name [ХОСТ]\n2.
            // Other\n".
            list += $"{counter}. {p.name}";
            if (p.isHost) list += " [ХОСТ]";
            list += "\n";
            counter++;
        }

        if (playerListText != null)
        {
            playerListText.text = list;
        }
        UpdateHostMessage();
    }

    void OnResetButtonClick()
    {
        ResetRoom();
    }

    // ✅ Антиспам для кнопки
    float lastResetTime = -10f;

    void ResetRoom()
    {
        // ✅ Защита от спама (3 секунды между сбросами)
        if (Time.time - lastResetTime < 3f)
        {
            if (hostMessageText != null)
                hostMessageText.text = "⏳ Подождите 3 сек...";
            return;
        }

        // This check comes after the throttle, so after the game starts a quick second click still
        // shows the wait message.
        if (isGameStarted) return;

        // lastResetTime starts at -10, so the first click always passes the throttle; the time is
        // recorded only when a reset goes ahead.
        lastResetTime = Time.time;

        if (hostMessageText != null)
            hostMessageText.text = "🔄 Обновление комнаты...";

        players.Clear();
        if (playerListText != null)
            playerListText.text = "";

        StartCoroutine(
            supabase.Delete("rooms", roomCode,
                () => {
                    CreateRoom();
                },
                (error) => {
                    Debug.LogError("❌ Ошибка удаления комнаты: " + error);
                    CreateRoom();
                })
        );
    }

    void UpdateHostMessage()
    {
        // ✅ Защита от вызова после уничтожения
        if (this == null || gameObject == null)
            return;

        // If several players are flagged as host, the first in list order is shown.
        PlayerData host = players.Find(p => p.isHost);
        if (host != null)
        {
            if (hostMessageText != null)
                hostMessageText.text = $"Хост: {host.name} (нажмет старт на телефоне)";
        }
        else
        {
            if (hostMessageText != null)
                hostMessageText.text = "Ожидание первого игрока...";
        }
    }

    string GenerateRoomCode()
    {
        // 32 symbols that leave out I, O, 0 and 1; four picks give 32^4 = 1,048,576 codes, and
        // this method doesn't check them against existing rooms.
        string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code = "";
        for (int i = 0; i < 4; i++)
        {
            code += letters[UnityEngine.Random.Range(0, letters.Length)];
        }
        return code;
    }

    void PlayGongSound()
    {
        // hasGongPlayed limits the gong to once per lobby instance; the 0.8 volume scale applies
        // to this shot only.
        if (!hasGongPlayed && audioSource != null && gongSound != null)
        {
            hasGongPlayed = true;
            audioSource.PlayOneShot(gongSound, 0.8f);
        }
    }

    [Serializable]
    public class PlayerData
    {
        public string id;
        public string name;
        public bool isHost;
        public int score;
    }
}
