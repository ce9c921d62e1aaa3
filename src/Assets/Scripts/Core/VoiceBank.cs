using UnityEngine;

/// <summary>
/// Each field is a pool of interchangeable clips for one moment of the game. VoicePlayer.PlayRandom
/// picks one clip per call, and a null or empty pool only logs a warning and plays nothing.
/// </summary>
[CreateAssetMenu(fileName = "VoiceBank", menuName = "Game/Voice Bank")]
public class VoiceBank : ScriptableObject
{
    [Header("Общие фразы (для любых раундов)")]
    public AudioClip[] roundStartVoices;         // "Первый раунд начинается"
    public AudioClip[] timeToAnswerVoices;       // "У вас есть время, чтобы придумать ответ"
    public AudioClip[] hurryVoices;              // "Время истекло, пора писать ответ"
    public AudioClip[] answersRevealVoices;      // "Время разоблачить обманщиков"
    public AudioClip[] correctAnswerRevealVoices; // "Правильный ответ было..."
    public AudioClip[] noOneGuessedVoices;       // "Никто не угадал правильный ответ"
    public AudioClip[] someGuessedVoices;        // "Часть игроков угадали правильный ответ"
    public AudioClip[] manyGuessedVoices;        // "Большинство игроков угадали правильный ответ"

    [Header("Специальные вступления перед вопросом")]
    public AudioClip[] round1_1_HereIsQuestion;  // Раунд 1.1: "Итак, вот ваш вопрос"
    public AudioClip[] round3_3_HereIsQuestion;  // Раунд 3.3: "А вот и вопрос"

    [Header("Scoreboard")]
    public AudioClip[] round1SummaryVoices;      // Результаты раунда 1
    public AudioClip[] round2SummaryVoices;      // Результаты раунда 2
    
    [Header("Winner")]
    public AudioClip[] winnerIntroVoices;        // Объявление победителя

    [Header("Специальные события")]
    public AudioClip[] allFooledVoices;          // Никто не угадал
}
