/*
 * Downloads a question list as JSON text from questionsUrl and pulls the question objects out with
 * string scanning and regular expressions instead of a JSON library, then keeps them in memory for
 * lookup by index. It also fetches MP3 clips from audioBaseUrl. A MonoBehaviour must run
 * LoadQuestions as a coroutine and that run must succeed before GetQuestion returns anything. The
 * parse goes from ParseQuestionsManually to SplitJsonArray, then ParseSingleQuestion, then
 * UnescapeJson. The state lives on the ScriptableObject asset, so every script that references it
 * shares it, and isLoading makes overlapping calls wait for the first download instead of starting
 * another.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using System;

/// <summary>
/// Банк вопросов, загружаемый с сервера (без System.Text.Json)
/// Использует ручной парсинг JSON для максимальной совместимости
/// </summary>
[CreateAssetMenu(fileName = "RemoteQuestionBank", menuName = "Game/Remote Question Bank")]
public class RemoteQuestionBank : ScriptableObject
{
    [Header("Настройки")]
    public string questionsUrl = "https://quiz-data.example/data/questions.json"; // ПОЛНЫЙ URL!
    public string audioBaseUrl = "https://quiz-data.example/data/audio/";
    public bool useCache = true;
    
    [Header("Состояние")]
    public bool isLoaded = false;
    private bool isLoading = false;
    private List<RemoteQuestionData> cachedQuestions = new List<RemoteQuestionData>();
    private string cachedJson = "";
    
    public int Count => cachedQuestions.Count;
    
    /// <summary>
    /// Асинхронная загрузка вопросов (используем WebGL-совместимый подход)
    /// </summary>
    public IEnumerator LoadQuestions(System.Action<bool> onComplete = null)
    {
        // With useCache off, every call downloads and parses again.
        if (isLoaded && useCache)
        {
            onComplete?.Invoke(true);
            yield break;
        }
        
        if (isLoading)
        {
            // Callers that wait here report whatever result the running load ended with.
            yield return new WaitUntil(() => !isLoading);
            onComplete?.Invoke(isLoaded);
            yield break;
        }
        
        isLoading = true;
        // While a reload runs, GetQuestion refuses even the previously loaded list.
        isLoaded = false;
        
        using (UnityWebRequest www = UnityWebRequest.Get(questionsUrl))
        {
            www.timeout = 30;
            yield return www.SendWebRequest();
            
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"❌ Ошибка загрузки вопросов: {www.error}");
                onComplete?.Invoke(false);
                isLoading = false;
                yield break;
            }
            
            try
            {
                string json = www.downloadHandler.text;
                cachedJson = json;
                
                // ✅ ИСПОЛЬЗУЕМ РУЧНОЙ ПАРСИНГ (без System.Text.Json)
                cachedQuestions = ParseQuestionsManually(json);
                
                // A response that parses to zero questions counts as a failure.
                if (cachedQuestions != null && cachedQuestions.Count > 0)
                {
                    isLoaded = true;
                    Debug.Log($"✅ Загружено {cachedQuestions.Count} вопросов");
                    onComplete?.Invoke(true);
                }
                else
                {
                    Debug.LogError("❌ Не удалось распарсить вопросы");
                    onComplete?.Invoke(false);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"❌ Ошибка парсинга: {e.Message}");
                onComplete?.Invoke(false);
            }
        }
        
        // The network-failure branch resets isLoading itself before leaving; every other path ends
        // here.
        isLoading = false;
    }
    
    /// <summary>
    /// Ручной парсинг JSON (без использования System.Text.Json)
    /// </summary>
    private List<RemoteQuestionData> ParseQuestionsManually(string json)
    {
        var questions = new List<RemoteQuestionData>();
        
        try
        {
            // Ищем массив вопросов
            int questionsStart = json.IndexOf("\"questions\"");
            // A missing key yields an empty list, which LoadQuestions treats as a failure.
            if (questionsStart == -1) return questions;
            
            // Находим начало массива
            questionsStart = json.IndexOf("[", questionsStart);
            if (questionsStart == -1) return questions;
            
            // Находим конец массива (последняя закрывающая скобка)
            int questionsEnd = json.LastIndexOf("]");
            // The end is the last ']' anywhere in the text; for {"questions":[{...},{...}]} the
            // slice holds everything between the first '[' after the key and that final bracket.
            if (questionsEnd == -1 || questionsEnd <= questionsStart) return questions;
            
            string questionsArray = json.Substring(questionsStart + 1, questionsEnd - questionsStart - 1);
            
            // Разбиваем на отдельные вопросы
            string[] questionBlocks = SplitJsonArray(questionsArray);
            
            foreach (var block in questionBlocks)
            {
                if (string.IsNullOrWhiteSpace(block)) continue;
                
                // Парсим отдельный вопрос
                var question = ParseSingleQuestion(block);
                // Only an exception produces null; an object missing some fields is still added
                // with default values.
                if (question != null)
                {
                    questions.Add(question);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"❌ Ошибка ручного парсинга: {e.Message}");
        }
        
        return questions;
    }
    
    /// <summary>
    /// Разбивает массив JSON на отдельные объекты
    /// </summary>
    private string[] SplitJsonArray(string arrayContent)
    {
        List<string> blocks = new List<string>();
        int braceCount = 0;
        int start = 0;
        bool inString = false;
        
        // Splits on commas that sit at brace depth zero and outside strings. In
        // {"id":1,"t":"a,b"},{"id":2} the comma after 1 is inside braces and the one in "a,b" is
        // inside a string, so only the comma between } and { splits, giving two blocks.
        for (int i = 0; i < arrayContent.Length; i++)
        {
            char c = arrayContent[i];
            
            // Обработка строк
            if (c == '"' && (i == 0 || arrayContent[i-1] != '\\'))
            {
                // A quote switches string mode unless a backslash comes right before it, which is
                // how escaped quotes are skipped.
                inString = !inString;
            }
            
            if (!inString)
            {
                if (c == '{')
                {
                    braceCount++;
                }
                else if (c == '}')
                {
                    braceCount--;
                }
                else if (c == ',' && braceCount == 0)
                {
                    string block = arrayContent.Substring(start, i - start).Trim();
                    if (!string.IsNullOrEmpty(block))
                    {
                        blocks.Add(block);
                    }
                    start = i + 1;
                }
            }
        }
        
        // Последний объект
        string last = arrayContent.Substring(start).Trim();
        // The text after the last splitting comma is the final block; whitespace alone adds
        // nothing.
        if (!string.IsNullOrEmpty(last))
        {
            blocks.Add(last);
        }
        
        return blocks.ToArray();
    }
    
    /// <summary>
    /// Парсит один объект вопроса
    /// </summary>
    private RemoteQuestionData ParseSingleQuestion(string json)
    {
        try
        {
            RemoteQuestionData question = new RemoteQuestionData();
            
            // Парсим поля
            var idMatch = System.Text.RegularExpressions.Regex.Match(json, @"""id""\s*:\s*(\d+)");
            // Takes the first "id" key in the block with a run of digits. A number too large for
            // int makes int.Parse throw, the catch returns null, and the question is dropped.
            if (idMatch.Success) question.id = int.Parse(idMatch.Groups[1].Value);
            
            // The capture allows backslash escapes, so "questionText": "Say \"hi\"" captures Say
            // \"hi\", and UnescapeJson turns that into Say "hi".
            var textMatch = System.Text.RegularExpressions.Regex.Match(json, @"""questionText""\s*:\s*""([^""\\]*(\\.[^""\\]*)*)""");
            if (textMatch.Success) question.questionText = UnescapeJson(textMatch.Groups[1].Value);
            
            var answerMatch = System.Text.RegularExpressions.Regex.Match(json, @"""correctAnswer""\s*:\s*""([^""\\]*(\\.[^""\\]*)*)""");
            if (answerMatch.Success) question.correctAnswer = UnescapeJson(answerMatch.Groups[1].Value);
            
            var hintMatch = System.Text.RegularExpressions.Regex.Match(json, @"""hint""\s*:\s*""([^""\\]*(\\.[^""\\]*)*)""");
            if (hintMatch.Success) question.hint = UnescapeJson(hintMatch.Groups[1].Value);
            
            var qVoiceMatch = System.Text.RegularExpressions.Regex.Match(json, @"""questionVoice""\s*:\s*""([^""\\]*(\\.[^""\\]*)*)""");
            if (qVoiceMatch.Success) question.questionVoice = UnescapeJson(qVoiceMatch.Groups[1].Value);
            
            var aVoiceMatch = System.Text.RegularExpressions.Regex.Match(json, @"""answerVoice""\s*:\s*""([^""\\]*(\\.[^""\\]*)*)""");
            if (aVoiceMatch.Success) question.answerVoice = UnescapeJson(aVoiceMatch.Groups[1].Value);
            
            // Keys that are absent leave id at 0 and the strings null.
            return question;
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Снятие экранирования JSON-строк
    /// </summary>
    private string UnescapeJson(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        
        // Regex.Unescape converts backslash sequences such as \n and \" into the characters they
        // stand for.
        return System.Text.RegularExpressions.Regex.Unescape(text);
    }
    
    /// <summary>
    /// Получить вопрос по индексу
    /// </summary>
    public RemoteQuestionData GetQuestion(int index)
    {
        // This also rejects calls made while a reload is in progress, because isLoaded is false
        // then.
        if (!isLoaded || cachedQuestions.Count == 0)
        {
            Debug.LogError("❌ Вопросы не загружены!");
            return null;
        }
        
        if (index < 0 || index >= cachedQuestions.Count)
        {
            Debug.LogError($"❌ Индекс {index} вне диапазона (0-{cachedQuestions.Count - 1})");
            return null;
        }
        
        return cachedQuestions[index];
    }
    
    /// <summary>
    /// Загрузка аудиоклипа по относительному или полному пути
    /// </summary>
    public IEnumerator LoadAudioClip(string relativePath, Action<AudioClip> onComplete)
    {
        if (string.IsNullOrEmpty(relativePath))
        {
            onComplete?.Invoke(null);
            yield break;
        }
        
        string url = relativePath;
        // Any path that starts with "http" is used as it is. Any other path is appended to
        // audioBaseUrl with no separator added, so the base must end with '/'.
        if (!url.StartsWith("http"))
        {
            url = audioBaseUrl + relativePath;
        }
        
        // The clip is always decoded as MPEG, whatever the file extension.
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
        {
            yield return www.SendWebRequest();
            
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"❌ Ошибка загрузки аудио: {www.error}");
                // A failed request returns null through the callback, the same result as an empty
                // path.
                onComplete?.Invoke(null);
                yield break;
            }
            
            AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
            // The name comes from the path without its extension, so "q1/intro.mp3" becomes
            // "intro".
            clip.name = System.IO.Path.GetFileNameWithoutExtension(relativePath);
            onComplete?.Invoke(clip);
        }
    }
}

/// <summary>
/// Данные одного вопроса для загрузки с сервера
/// </summary>
[System.Serializable]
public class RemoteQuestionData
{
    /// <summary>
    /// These fields are filled from the JSON keys of the same names in ParseSingleQuestion.
    /// </summary>
    public int id;
    public string questionText;
    public string correctAnswer;
    public string hint;
    public string questionVoice;
    public string answerVoice;
}

/// <summary>
/// Обертка для JSON (опционально)
/// </summary>
[System.Serializable]
public class QuestionsWrapper
{
    /// <summary>
    /// Matches the expected top-level document: a version string and a questions array.
    /// </summary>
    public string version;
    public List<RemoteQuestionData> questions;
}
