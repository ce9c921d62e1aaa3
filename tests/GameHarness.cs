using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using SupabaseServer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The game as the start runs it: the Supabase stand-in on a free port, the persistent objects and scene builders
/// of example/, the printed screen, and the phones' side over REST. Frames run faster than real time only while
/// no web request is in flight.
/// </summary>
public sealed class GameHarness : IDisposable
{
    private readonly RestServer server;
    private readonly HttpListener proxy;
    private readonly StringWriter screen = new StringWriter();
    private static readonly HttpClient http = new HttpClient();

    public string Rest { get; }

    /// <param name="failOnce">picks one request that reaches the stand-in but gets an HTTP 500 back</param>
    public GameHarness(bool withServer = true, Func<HttpListenerRequest, bool> failOnce = null)
    {
        int port = FreePort();
        Rest = $"http://127.0.0.1:{port}/rest/v1";
        if (withServer)
        {
            server = new RestServer(failOnce == null ? port : FreePort());
            server.Start();
        }
        if (failOnce != null) proxy = FailOnce(port, server.Port, failOnce);
        EngineHost.Reset();
        LobbyData.RoomCode = "";
        LobbyData.CurrentRound = 1;
        QuestionManager.Reset();
        GameScenes.Boot($"http://127.0.0.1:{port}", "test-key", Program.FindDataDir());
        ScreenPrinter.Attach(screen);
    }

    public string Screen => screen.ToString();

    public void Dispose()
    {
        EngineHost.Reset();
        proxy?.Close();
        server?.Dispose();
    }

    private static HttpListener FailOnce(int port, int serverPort, Func<HttpListenerRequest, bool> pick)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        bool failed = false;
        System.Threading.Tasks.Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                HttpListenerRequest request = context.Request;
                using var forward = new HttpRequestMessage(new HttpMethod(request.HttpMethod), $"http://127.0.0.1:{serverPort}{request.Url.PathAndQuery}");
                if (request.HasEntityBody) forward.Content = new StreamContent(request.InputStream);
                using HttpResponseMessage response = await http.SendAsync(forward);
                context.Response.StatusCode = (int)response.StatusCode;
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                if (!failed && pick(request))
                {
                    failed = true;
                    context.Response.StatusCode = 500;
                    body = Encoding.UTF8.GetBytes("{\"message\":\"test failure\"}");
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        return listener;
    }

    public void Load(string scene, bool testMode = false)
    {
        EngineHost.LoadFirstScene(scene);
        if (testMode)
        {
            MonoBehaviour manager = GameScenes.SceneManagerBehaviour();
            manager.GetType().GetField("testMode").SetValue(manager, true);
        }
    }

    /// <summary>Runs frames until the condition holds; fails after that much game time.</summary>
    public void RunUntil(Func<bool> condition, float gameSeconds = 120f, string what = null)
    {
        float end = Time.time + gameSeconds;
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(Time.time < end, $"не дождались за {gameSeconds} с игрового времени: {what}\n{Screen}");
            if (EngineHost.RequestsInFlight > 0)
            {
                Thread.Sleep(1);
                EngineHost.RunFrame((float)clock.Elapsed.TotalSeconds);
            }
            else
            {
                EngineHost.RunFrame(0.05f);
            }
            clock.Restart();
        }
    }

    /// <summary>Runs a coroutine on the host (the SupabaseClient by default) to its end.</summary>
    public void RunCoroutine(IEnumerator routine, MonoBehaviour host = null)
    {
        bool done = false;
        (host ?? SupabaseClient.Instance).StartCoroutine(Then(routine, () => done = true));
        RunUntil(() => done, 30f, "корутина");
    }

    private static IEnumerator Then(IEnumerator routine, Action then)
    {
        yield return routine;
        then();
    }

    public void RunFor(float gameSeconds)
    {
        float end = Time.time + gameSeconds;
        RunUntil(() => Time.time >= end, gameSeconds + 1f);
    }

    public void WaitForScreen(string text, float gameSeconds = 120f) => RunUntil(() => Screen.Contains(text), gameSeconds, text);

    public void WaitForScene(string scene, float gameSeconds = 120f) => RunUntil(() => EngineHost.ActiveScene == scene, gameSeconds, "сцена " + scene);

    public string Text(string objectName) => EngineHost.Find(objectName)?.GetComponent<TMPro.TMP_Text>()?.text;

    // --- Телефоны и база ---

    public JsonArray Rows(string table, string filter = "") =>
        JsonNode.Parse(http.GetStringAsync($"{Rest}/{table}?select=*{(filter == "" ? "" : "&" + filter)}").Result).AsArray();

    public void Post(string table, string json) => Send(HttpMethod.Post, $"{Rest}/{table}", json);

    public void Patch(string table, string filter, string json) => Send(HttpMethod.Patch, $"{Rest}/{table}?{filter}", json);

    public void Join(string room, string id, string name, bool host = false) =>
        Post("players", $"{{\"id\":\"{id}\",\"room_id\":\"{room}\",\"name\":\"{name}\",\"is_host\":{(host ? "true" : "false")},\"score\":0}}");

    public int CurrentRoundId(string room) => (int)Rows("rounds", "room_id=eq." + room).Last()["id"];

    public void Answer(int roundId, string id, string name, string text) =>
        Post("answers", $"{{\"round_id\":{roundId},\"player_id\":\"{id}\",\"player_name\":\"{name}\",\"answer_text\":\"{text}\"}}");

    public void Vote(int roundId, string id, string name, string votedFor) =>
        Post("votes", $"{{\"round_id\":{roundId},\"voter_id\":\"{id}\",\"voter_name\":\"{name}\",\"voted_for_id\":\"{votedFor}\"}}");

    public int Score(string playerId) => (int)Rows("players", "id=eq." + playerId)[0]["score"];

    private static void Send(HttpMethod method, string url, string json)
    {
        using var request = new HttpRequestMessage(method, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        http.Send(request).EnsureSuccessStatusCode();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
