/*
 * Hands out question numbers 0..count-1 in random order, with no repeats until the pool runs out.
 * InitializeRemoteQuestions and ReinitializeRemoteQuestions do the same work: they build the pool
 * and shuffle it in place with Fisher–Yates. GetNextQuestionIndex then walks the pool with a
 * cursor. The fields are static, so the state survives scene loads until Reset. When the cursor
 * passes the end, the next call reshuffles the same numbers and starts over, while HasQuestions
 * already reports false and GetRemainingQuestions reports 0.
 */
using UnityEngine;
using System.Collections.Generic;

// Статический класс для хранения инициализированных вопросов
public static class QuestionManager
{
    private static List<int> _shuffledQuestions = new List<int>();
    private static int _currentIndex = 0;
    private static bool _isInitialized = false;
    private static int _totalQuestions = 0;
    
    // ✅ Инициализация вопросов (вызывается один раз)
    public static void InitializeRemoteQuestions(int count)
    {
        // A count of 0 or less leaves the pool empty but still marks it initialized, so
        // GetNextQuestionIndex logs an error and returns -1. Example: count 3 gives [0, 1, 2],
        // which the shuffle may turn into [2, 0, 1]; the calls then return 2, 0, 1.
        _shuffledQuestions.Clear();
        
        // Просто перемешиваем все индексы от 0 до count-1
        for (int i = 0; i < count; i++)
        {
            _shuffledQuestions.Add(i);
        }
        
        // Перемешиваем список (алгоритм Фишера-Йейтса)
        for (int i = _shuffledQuestions.Count - 1; i > 0; i--)
        {
            // Random.Range with ints excludes the upper bound, so i + 1 allows element i to stay
            // in place, which every permutation needs to be equally likely.
            int randomIndex = UnityEngine.Random.Range(0, i + 1);
            int temp = _shuffledQuestions[i];
            _shuffledQuestions[i] = _shuffledQuestions[randomIndex];
            _shuffledQuestions[randomIndex] = temp;
        }
        
        _currentIndex = 0;
        _isInitialized = true;
        _totalQuestions = _shuffledQuestions.Count;
    }
    
    // ✅ Получить следующий вопрос (по порядку)
    public static int GetNextQuestionIndex()
    {
        // -1 is the only value that signals no usable pool.
        if (!_isInitialized || _shuffledQuestions.Count == 0)
        {
            Debug.LogError("❌ Вопросы не инициализированы!");
            return -1;
        }
        
        if (_currentIndex >= _shuffledQuestions.Count)
        {

            Debug.LogError($"❌❌❌ ВСЕ ВОПРОСЫ ИСПОЛЬЗОВАНЫ! ({_currentIndex}/{_shuffledQuestions.Count})");
            
            // ⚠️⚠️⚠️ ПЕРЕМЕШИВАЕМ ЗАНОВО И НАЧИНАЕМ ЗАНОВО! ⚠️⚠️⚠️
            for (int i = _shuffledQuestions.Count - 1; i > 0; i--)
            {
                int randomIndex = UnityEngine.Random.Range(0, i + 1);
                int temp = _shuffledQuestions[i];
                _shuffledQuestions[i] = _shuffledQuestions[randomIndex];
                _shuffledQuestions[randomIndex] = temp;
            }
            
            // The reshuffled pool is read from slot 0, which leaves the cursor at 1 so later calls
            // continue in order.
            _currentIndex = 0;
            
            // ✅ Возвращаем первый вопрос из перемешанного списка
            return _shuffledQuestions[_currentIndex++];
            
            
        }
        
        // ✅ Возвращаем вопрос по порядку (не случайный!)
        int questionIndex = _shuffledQuestions[_currentIndex];
        _currentIndex++;
        
        return questionIndex;
    }

    // ✅ Проверка на наличие вопросов
    public static bool HasQuestions()
    {
        if (!_isInitialized) return false;
        // Turns false right after the last number is handed out, even though GetNextQuestionIndex
        // keeps returning numbers by reshuffling.
        return _currentIndex < _shuffledQuestions.Count;
    }
    
    // ✅ Получить количество оставшихся вопросов
    public static int GetRemainingQuestions()
    {
        if (!_isInitialized) return 0;
        return _shuffledQuestions.Count - _currentIndex;
    }
    
    // ✅ Получить общее количество вопросов
    public static int GetTotalQuestions()
    {
        // Taken from the pool size at (re)initialization; reshuffling leaves it unchanged and only
        // Reset sets it to 0.
        return _totalQuestions;
    }
    
    // ✅ Сброс
    public static void Reset()
    {
        _shuffledQuestions.Clear();
        _currentIndex = 0;
        _isInitialized = false;
        _totalQuestions = 0;
    }
    
    // ✅ Переинициализация удалённых вопросов
    public static void ReinitializeRemoteQuestions(int count)
    {
        _shuffledQuestions.Clear();
        
        for (int i = 0; i < count; i++)
        {
            _shuffledQuestions.Add(i);
        }
        
        for (int i = _shuffledQuestions.Count - 1; i > 0; i--)
        {
            int randomIndex = UnityEngine.Random.Range(0, i + 1);
            int temp = _shuffledQuestions[i];
            _shuffledQuestions[i] = _shuffledQuestions[randomIndex];
            _shuffledQuestions[randomIndex] = temp;
        }
        
        _currentIndex = 0;
        _isInitialized = true;
        _totalQuestions = _shuffledQuestions.Count;

    }
}
