/*
 * A component kept across scenes that calls a Supabase REST endpoint. Each public method is a
 * coroutine that builds a /rest/v1/{table} URL and passes it to SendRequest. SendRequest sends one
 * UnityWebRequest with the key in the apikey and Authorization headers, then reports through
 * onSuccess or onError. Get also turns the body into a list of rows. Nothing is sent until the
 * caller runs the enumerator, through StartCoroutine or by yielding it. Only the first instance
 * survives Awake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

/// <summary>
/// Клиент Supabase REST API (живёт между сценами)
/// Все запросы — корутины с колбэками onSuccess / onError
/// </summary>
public class SupabaseClient : MonoBehaviour
{
    public static SupabaseClient Instance { get; private set; }

    [Header("Supabase")]
    public string supabaseUrl = "http://127.0.0.1:54321";
    public string supabaseKey = "";
    /// <summary>
    /// This value is in seconds and is passed to UnityWebRequest.timeout, where 0 means no timeout.
    /// </summary>
    public int requestTimeout = 10;

    /// <summary>
    /// These settings are used only in Get: null members are skipped and dates are read as UTC.
    /// </summary>
    private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    // ✅ GET ?select=*&фильтр → List<T>
    public IEnumerator Get<T>(string table, Action<List<T>> onSuccess, Action<string> onError, string filter = "")
    {
        string url = TableUrl(table) + "?select=*";
        if (!string.IsNullOrEmpty(filter)) url += "&" + filter;

        string body = null;
        string error = null;
        // The lambdas only store the outcome. Get resumes after SendRequest finishes and then
        // checks which of the two was set.
        yield return SendRequest(url, "GET", null, (response) => body = response, (e) => error = e);

        if (error != null)
        {
            onError?.Invoke(error);
            yield break;
        }

        List<T> rows;
        try
        {
            // A body of JSON null gives an empty list rather than null.
            rows = JsonConvert.DeserializeObject<List<T>>(body, jsonSettings) ?? new List<T>();
        }
        catch (Exception e)
        {
            onError?.Invoke($"Ошибка разбора ответа {table}: {e.Message}");
            yield break;
        }

        onSuccess?.Invoke(rows);
    }

    // ✅ POST: в ответе массив с сохранённой строкой
    public IEnumerator Insert(string table, string json, Action<string> onSuccess, Action<string> onError)
    {
        yield return SendRequest(TableUrl(table), "POST", json, onSuccess, onError);
    }

    public IEnumerator Patch(string table, string id, string json, Action<string> onSuccess, Action<string> onError)
    {
        // The id is appended unescaped as an eq filter; for example, id 7 gives ?id=eq.7.
        yield return SendRequest(TableUrl(table) + "?id=eq." + id, "PATCH", json, onSuccess, onError);
    }

    public IEnumerator Delete(string table, string id, Action onSuccess, Action<string> onError)
    {
        yield return DeleteWhere(table, "id=eq." + id, onSuccess, onError);
    }

    public IEnumerator DeleteWhere(string table, string filter, Action onSuccess, Action<string> onError)
    {
        // The response body is dropped, so onSuccess gets no argument.
        yield return SendRequest(TableUrl(table) + "?" + filter, "DELETE", null, (response) => onSuccess?.Invoke(), onError);
    }

    private string TableUrl(string table)
    {
        return $"{supabaseUrl.TrimEnd('/')}/rest/v1/{table}";
    }

    private IEnumerator SendRequest(string url, string method, string json, Action<string> onSuccess, Action<string> onError)
    {
        using (UnityWebRequest www = new UnityWebRequest(url, method))
        {
            if (json != null)
            {
                www.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            }
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("apikey", supabaseKey);
            www.SetRequestHeader("Authorization", "Bearer " + supabaseKey);
            www.SetRequestHeader("Content-Type", "application/json");
            if (method == "POST")
            {
                // Only POST asks for the stored row back, and that row is the text Insert's
                // onSuccess receives.
                www.SetRequestHeader("Prefer", "return=representation");
            }
            www.timeout = requestTimeout;

            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                // The Unity error and the response body are joined. Trim removes the stray space
                // when one of them is empty.
                onError?.Invoke($"{www.error} {www.downloadHandler.text}".Trim());
            }
            else
            {
                onSuccess?.Invoke(www.downloadHandler.text);
            }
        }
    }
}
