using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Банк вопросов (ScriptableObject)
/// Хранит список вопросов для викторины
/// </summary>
[CreateAssetMenu(fileName = "QuestionBank", menuName = "Game/Question Bank")]
public class QuestionBank : ScriptableObject
{
    public List<QuestionData> questions;
}

/// <summary>
/// Данные одного вопроса
/// </summary>
[System.Serializable]
public class QuestionData
{
    /// <summary>
    /// TextArea(2, 4) only sizes the inspector field: two lines minimum, scrolling past four.
    /// </summary>
    [TextArea(2, 4)]
    public string questionText;
    
    public string correctAnswer;
    
    public string hint;
    
    [Header("Удалённая озвучка")]
    public string questionVoiceUrl;
    
    public string answerVoiceUrl;
    
    [Header("Локальная озвучка (для тестов)")]
    public AudioClip questionVoice;
    
    public AudioClip answerVoice;
}
