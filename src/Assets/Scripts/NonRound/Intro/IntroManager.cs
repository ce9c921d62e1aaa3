/*
 * Shows the players of the current room, plays an intro voice clip, triggers a logo animation and
 * then moves to the RoundAnnouncement scene. In normal mode Start reads the room code from
 * LobbyData, or returns to Lobby if it is empty. It then runs three coroutines side by side: one
 * fetches and displays the players, one plays the voice and makes the transition, and one polls
 * the room every second so that a game_state of round1_1 skips the rest of the intro. The
 * isTransitioning and isSkipped flags are shared by the last two so that only one of them changes
 * the scene. Test mode generates players and makes no backend calls.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using System;

public class IntroManager : MonoBehaviour
{
    [Header("UI Elements")]
    public Transform playersContainer;
    public GameObject playerBadgePrefab;
    public AudioClip voiceClip;
    public Animator logoAnimator;
    
    [Header("Animation")]
    public RectTransform logoRect;
    public float logoFinalScale = 20f;
    public float logoAnimationDuration = 1.5f;
    
    [Header("Test Mode")]
    public bool testMode = false;
    
    [Header("Настройки")]
    public float voiceVolume = 0.9f;
    
    private List<PlayerData> players = new List<PlayerData>();
    private SupabaseClient supabase;
    private string roomCode;
    private bool hasVoicePlayed = false;
    /// <summary>
    /// Becomes true only just before the normal path changes scene; while it is false the skip poll
    /// keeps running.
    /// </summary>
    private bool isTransitioning = false;
    private AudioSource voiceAudio;
    public int testPlayersCount = 4;
    private bool isSkipped = false;
    private Vector3 logoOriginalScale;
    private Coroutine roomMonitorCoroutine;

    public float testVoiceDelay = 2f;

    void Start()
    {

        // Сохраняем оригинальный размер лого
        if (logoRect != null)
        {
            logoOriginalScale = logoRect.localScale;
        }
        
        // Создаём источник звука для голоса
        if (voiceAudio == null)
        {
            // voiceAudio is private and assigned only here, so each Start adds a new AudioSource;
            // its volume is read from voiceVolume once, and later changes to that field don't
            // reach it.
            voiceAudio = gameObject.AddComponent<AudioSource>();
            voiceAudio.playOnAwake = false;
            voiceAudio.loop = false;
            voiceAudio.volume = voiceVolume;
            
            if (voiceClip != null)
            {
                voiceAudio.clip = voiceClip;
            }
        }
        
        hasVoicePlayed = false;
        isTransitioning = false;
        isSkipped = false;
        
        // Test mode returns before the room code is read, so it needs neither LobbyData nor
        // SupabaseClient and never starts the skip monitor.
        if (testMode)
        {
            StartTestMode();
            return;
        }
        
        // ✅ Вместо PlayerPrefs используем статический класс для локального хранения
        roomCode = LobbyData.RoomCode;

        if (string.IsNullOrEmpty(roomCode))
        {
            Debug.LogError("❌ Нет кода комнаты! Загружаем Lobby...");
            SceneManager.LoadScene("Lobby");
            return;
        }
        
        supabase = SupabaseClient.Instance;
        if (supabase == null)
        {
            Debug.LogError("❌ SupabaseClient не найден!");
            return;
        }
        
        // The three coroutines run concurrently, so the voice can start while the player list is
        // still loading.
        StartCoroutine(GetPlayersFromSupabase());
        StartCoroutine(PlayVoiceAndTransition());
        StartCoroutine(MonitorRoomForSkip());
    }
    
    private IEnumerator MonitorRoomForSkip()
    {
        if (testMode) yield break;
        
        while (!isTransitioning && !isSkipped)
        {
            // The first query runs after one second; each later one waits for the previous answer
            // plus another second, so requests never overlap.
            yield return new WaitForSeconds(1f);
            
            bool completed = false;
            
            StartCoroutine(
                supabase.Get<RoomData>("rooms", 
                    (rooms) => {
                        // The filter matches the room's id, so rooms[0] is this room; the flags
                        // are checked again here because the voice coroutine may have started the
                        // transition while the request was pending.
                        if (rooms != null && rooms.Count > 0 && rooms[0].game_state == "round1_1" && !isSkipped && !isTransitioning)
                        {
                            isSkipped = true;
                            
                            // ✅ Останавливаем звук
                            if (voiceAudio != null && voiceAudio.isPlaying)
                            {
                                voiceAudio.Stop();
                            }
                            
                            // ✅ Останавливаем корутины ТОЛЬКО здесь
                            StopAllCoroutines();
                            
                            // The StopAllCoroutines call above also ends PlayVoiceAndTransition
                            // and this polling loop, so the normal transition can't follow the
                            // skip; the round is stored in LobbyData before the scene change.
                            LobbyData.CurrentRound = 1;
                            if (FadeTransition.Instance != null)
                            {
                                FadeTransition.Instance.FadeToScene("RoundAnnouncement");
                            }
                            else
                            {
                                SceneManager.LoadScene("RoundAnnouncement");
                            }
                        }
                        completed = true;
                    },
                    (error) => {
                        Debug.LogError("❌ Ошибка мониторинга комнаты: " + error);
                        completed = true;
                    },
                    "id=eq." + roomCode)
            );
            
            yield return new WaitUntil(() => completed);
        }
    }
    
    void StartTestMode()
    {
        players.Clear();
        // Player 1 is made the host, so only the first badge gets the crown.
        for (int i = 1; i <= testPlayersCount; i++)
        {
            PlayerData p = new PlayerData
            {
                id = $"test_player_{i}",
                name = $"Игрок{i}",
                isHost = (i == 1)
            };
            players.Add(p);
        }
        
        DisplayPlayers();
        StartCoroutine(PlayVoiceAndTransitionTest());
    }
    
    IEnumerator PlayVoiceAndTransitionTest()
    {
        if (hasVoicePlayed || isTransitioning) yield break;
        
        hasVoicePlayed = true;
        
        yield return new WaitForSeconds(0.5f);
        // The test path waits testVoiceDelay on top of the 0.5 s the normal path uses, and never
        // sets isTransitioning.
        yield return new WaitForSeconds(testVoiceDelay);
        
        if (voiceAudio != null && voiceAudio.clip != null)
        {
            voiceAudio.Play();
            while (voiceAudio.isPlaying)
            {
                yield return null;
            }
        }
        else
        {
            yield return new WaitForSeconds(5f);
        }
        
        if (logoAnimator != null)
        {
            logoAnimator.SetTrigger("StartFinal");
            yield return new WaitForSeconds(logoAnimationDuration);
        }
        
        if (FadeTransition.Instance != null)
        {
            FadeTransition.Instance.FadeToScene("RoundAnnouncement");
        }
        else
        {
            SceneManager.LoadScene("RoundAnnouncement");
        }
    }
    
    IEnumerator GetPlayersFromSupabase()
    {
        bool completed = false;
        
        StartCoroutine(
            supabase.Get<PlayerDataSupabase>("players", 
                (playersData) => {
                    players.Clear();
                    // A null result clears the list and shows no badges; on error DisplayPlayers
                    // isn't called, so the container keeps what it had.
                    if (playersData != null)
                    {
                        foreach (PlayerDataSupabase pData in playersData)
                        {
                            PlayerData p = new PlayerData
                            {
                                id = pData.id,
                                name = pData.name,
                                isHost = pData.is_host
                            };
                            players.Add(p);
                        }
                    }
                    DisplayPlayers();
                    completed = true;
                },
                (error) => {
                    Debug.LogError("❌ Ошибка получения игроков: " + error);
                    completed = true;
                },
                "room_id=eq." + roomCode)
        );
        
        yield return new WaitUntil(() => completed);
    }
    
    void DisplayPlayers()
    {
        if (playersContainer == null)
        {
            Debug.LogError("❌ PlayersContainer не назначен!");
            return;
        }
        
        // Destroy is deferred to the end of the frame, so the old badges sit beside the new ones
        // until then.
        foreach (Transform child in playersContainer)
        {
            Destroy(child.gameObject);
        }
        
        // This check runs after the clearing, so a missing prefab leaves the container empty.
        if (playerBadgePrefab == null)
        {
            Debug.LogError("❌ PlayerBadgePrefab не назначен!");
            return;
        }
        
        foreach (PlayerData p in players)
        {
            GameObject badge = Instantiate(playerBadgePrefab, playersContainer);
            TMP_Text nameText = badge.GetComponentInChildren<TMP_Text>();
            if (nameText != null)
            {
                nameText.text = p.name;
            }
            
            if (p.isHost)
            {
                // Transform.Find takes a path relative to the badge, so the crown must be a direct
                // child named CrownIcon; non-host badges keep the prefab's default state for it.
                Transform crownIcon = badge.transform.Find("CrownIcon");
                if (crownIcon != null)
                {
                    crownIcon.gameObject.SetActive(true);
                }
            }
        }
    }
    
    IEnumerator PlayVoiceAndTransition()
    {
        // hasVoicePlayed stops a second run; isTransitioning stops a start after a transition has
        // begun.
        if (hasVoicePlayed || isTransitioning) yield break;
        
        hasVoicePlayed = true;
        
        yield return new WaitForSeconds(0.5f);
        
        // With a clip, the wait lasts as long as the clip plays, checked once per frame; without
        // one, a fixed 5 s wait is used instead.
        if (voiceAudio != null && voiceAudio.clip != null)
        {
            voiceAudio.Play();
            while (voiceAudio.isPlaying)
            {
                yield return null;
            }
        }
        else
        {
            yield return new WaitForSeconds(5f);
        }
        
        // The wait is fixed at logoAnimationDuration and doesn't follow the animation's actual
        // length.
        if (logoAnimator != null)
        {
            logoAnimator.SetTrigger("StartFinal");
            yield return new WaitForSeconds(logoAnimationDuration);
        }
        
        // Set before the scene change so the skip monitor's loop and callback no longer act, which
        // prevents a second transition.
        isTransitioning = true;
        if (FadeTransition.Instance != null)
        {
            FadeTransition.Instance.FadeToScene("RoundAnnouncement");
        }
        else
        {
            SceneManager.LoadScene("RoundAnnouncement");
        }
    }
    
    void OnDestroy()
    {
        if (roomMonitorCoroutine != null) StopCoroutine(roomMonitorCoroutine);
    }

    /// <summary>
    /// Local copy of a player with only the fields the badges use.
    /// </summary>
    [Serializable]
    public class PlayerData
    {
        public string id;
        public string name;
        public bool isHost;
    }
}
