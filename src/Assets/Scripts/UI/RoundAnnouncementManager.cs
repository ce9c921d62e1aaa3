/*
 * Shows the round announcement, then moves on to the GameRound scene. Start reads the round from
 * LobbyData, fills the title and point texts and starts PlayVoiceAndTransition. That coroutine
 * plays the clip for this round and waits for it to end. After autoTransitionDelay it loads
 * GameRound, through FadeTransition when an instance exists. hasVoicePlayed and isTransitioning
 * keep the voice and the scene load to one run each.
 */
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;
using System.Collections;

public class RoundAnnouncementManager : MonoBehaviour
{
    [Header("UI Elements")]
    public TMP_Text roundNumberText;
    public TMP_Text correctAnswerText;
    public TMP_Text fakeAnswerText;

    [Header("Audio")]
    public AudioClip round1Voice;
    public AudioClip round2Voice;
    public AudioClip round3Voice;
    public float voiceVolume = 0.9f;

    [Header("Settings")]
    public float autoTransitionDelay = 0.5f;

    private AudioSource voiceAudio;
    private bool hasVoicePlayed = false;
    private bool isTransitioning = false;
    private int currentRound;

    void Start()
    {
        // 🔥 СБРАСЫВАЕМ ФЛАГИ ПРИ КАЖДОМ ВХОДЕ В СЦЕНУ
        hasVoicePlayed = false;
        isTransitioning = false;
        
        // 🔥 ОСТАНАВЛИВАЕМ ЛЮБУЮ СТАРУЮ ОЗВУЧКУ, ЕСЛИ ОНА ЕЩЕ ИГРАЕТ
        if (voiceAudio != null && voiceAudio.isPlaying)
        {
            voiceAudio.Stop();
        }
        
        // Настраиваем озвучку
        if (voiceAudio == null)
        {
            voiceAudio = gameObject.AddComponent<AudioSource>();
            voiceAudio.playOnAwake = false;
            voiceAudio.loop = false;
            // The volume is applied only when the source is created here.
            voiceAudio.volume = voiceVolume;
        }
        
        // Определяем номер раунда
        currentRound = LobbyData.CurrentRound;
        // A stored 0 is shown as round 1; any other value is kept as is.
        if (currentRound == 0) currentRound = 1;
        
        // Устанавливаем текст раунда
        if (roundNumberText != null)
        {
            roundNumberText.text = $"РАУНД {currentRound}";
        }
        
        UpdatePointsTexts();
        StartCoroutine(PlayVoiceAndTransition());
    }
    /// <summary>
    /// Rounds outside 1–3 fall through the switch and show +0 for both answers.
    /// </summary>
    private void UpdatePointsTexts()
    {
        int correctPoints = 0;
        int fakePoints = 0;
        
        // Определяем очки по номеру раунда
        switch (currentRound)
        {
            case 1:
                correctPoints = 20;
                fakePoints = 10;
                break;
            case 2:
                correctPoints = 30;
                fakePoints = 20;
                break;
            case 3:
                correctPoints = 40;
                fakePoints = 30;
                break;
        }
        
        // Обновляем тексты
        if (correctAnswerText != null)
        {
            correctAnswerText.text = $"За ПРАВИЛЬНЫЙ ответ +{correctPoints} очков";
        }
        
        if (fakeAnswerText != null)
        {
            fakeAnswerText.text = $"За ЛОЖЬ +{fakePoints} очков";
        }
    }

    IEnumerator PlayVoiceAndTransition()
    {
        

        if (hasVoicePlayed || isTransitioning) yield break;
        hasVoicePlayed = true;

        // Убеждаемся, что предыдущая озвучка точно остановлена
        if (voiceAudio != null && voiceAudio.isPlaying)
        {
            voiceAudio.Stop();
        }
        
        // Short pause before the clip starts.
        yield return new WaitForSeconds(0.3f);

        AudioClip currentVoice = null;
        
        switch (currentRound)
        {
            case 1: currentVoice = round1Voice; break;
            case 2: currentVoice = round2Voice; break;
            case 3: currentVoice = round3Voice; break;
        }
        
        if (voiceAudio != null && currentVoice != null)
        {
            voiceAudio.clip = currentVoice;
            voiceAudio.Play();
            
            // 🔥 ВАЖНО: Ждем, пока озвучка закончится
            while (voiceAudio.isPlaying)
            {
                yield return null;
            }
        }
        else
        {
            // Without a clip (round outside 1–3 or none assigned) a fixed 3 s wait stands in; for
            // round 4 the load comes 0.3 + 3 + 0.5 = 3.8 s after start with the default delay.
            yield return new WaitForSeconds(3f);
        }
        
        yield return new WaitForSeconds(autoTransitionDelay);
        
        if (!isTransitioning)
        {
            isTransitioning = true;
            
            // Writes the round back, so a stored 0 becomes 1 for the next scene.
            LobbyData.CurrentRound = currentRound;
            
            if (FadeTransition.Instance != null)
            {
                FadeTransition.Instance.FadeToScene("GameRound");
            }
            else
            {
                SceneManager.LoadScene("GameRound");
            }
        }
    }
}
