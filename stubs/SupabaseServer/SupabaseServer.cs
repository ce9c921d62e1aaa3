// Stand-in for Supabase's REST API (PostgREST) as the game calls it: /rest/v1/{table} with GET, POST, PATCH and DELETE,
// `col=eq.value` filters compared as text, rows kept in memory in insertion order, the next integer id for a row
// inserted without one, and the stored rows returned on insert. Tables need no declaring. No auth, no other operators.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SupabaseServer
{
    public sealed class RestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, List<JsonObject>> tables = new Dictionary<string, List<JsonObject>>();
        private readonly Dictionary<string, long> nextIds = new Dictionary<string, long>();

        public int Port { get; }

        public RestServer(int port)
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose() => listener.Close();

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status;
            string body;
            try
            {
                string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
                if (path.Length != 3 || path[0] != "rest" || path[1] != "v1") throw new ArgumentException("unknown path " + request.Url.AbsolutePath);
                string payload = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (tables) (status, body) = Serve(request.HttpMethod, path[2], Filters(request.Url.Query), payload);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is System.Text.Json.JsonException || e is InvalidOperationException)
            {
                status = 400;
                body = new JsonObject { ["message"] = e.Message }.ToJsonString();
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, string) Serve(string method, string table, List<(string column, string value)> filters, string payload)
        {
            if (!tables.TryGetValue(table, out List<JsonObject> rows)) tables[table] = rows = new List<JsonObject>();
            List<JsonObject> matching = rows.Where(r => filters.All(f => Text(r[f.column]) == f.value)).ToList();
            switch (method)
            {
                case "GET":
                    return (200, new JsonArray(matching.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString());
                case "POST":
                    JsonNode node = JsonNode.Parse(payload);
                    JsonObject[] inserted = (node is JsonArray array ? array.Select(n => n.AsObject()) : new[] { node.AsObject() })
                        .Select(r => (JsonObject)r.DeepClone()).ToArray();
                    foreach (JsonObject row in inserted)
                    {
                        if (row["id"] == null) row["id"] = NextId(table, rows);
                        // Here a duplicate id answers 400; PostgREST answers a unique-key clash
                        // with 409.
                        if (rows.Any(r => Text(r["id"]) == Text(row["id"]))) throw new ArgumentException($"duplicate key id={Text(row["id"])} in {table}");
                        rows.Add(row);
                    }
                    // Inserted rows come back whether or not Prefer: return=representation was
                    // sent, whereas PostgREST sends no body without it.
                    return (201, new JsonArray(inserted.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString());
                case "PATCH":
                    JsonObject changes = JsonNode.Parse(payload).AsObject();
                    foreach (JsonObject row in matching)
                        foreach (var field in changes) row[field.Key] = field.Value?.DeepClone();
                    // PATCH and DELETE return the matching rows with status 200. PostgREST answers
                    // these with 204 and no body unless return=representation is requested.
                    return (200, new JsonArray(matching.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString());
                case "DELETE":
                    rows.RemoveAll(matching.Contains);
                    return (200, new JsonArray(matching.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString());
                default:
                    throw new ArgumentException("unsupported method " + method);
            }
        }

        private long NextId(string table, List<JsonObject> rows)
        {
            nextIds.TryGetValue(table, out long last);
            foreach (JsonObject row in rows)
                if (long.TryParse(Text(row["id"]), out long id)) last = Math.Max(last, id);
            return nextIds[table] = last + 1;
        }

        private static string Text(JsonNode node) =>
            node == null ? "null" : node.GetValueKind() == System.Text.Json.JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();

        private static List<(string, string)> Filters(string query)
        {
            var filters = new List<(string, string)>();
            foreach (string part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split('=', 2);
                string column = Uri.UnescapeDataString(pair[0]);
                // The select value is ignored, so all columns come back, where PostgREST keeps
                // only the named ones.
                if (column == "select") continue;
                string condition = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
                if (!condition.StartsWith("eq.")) throw new ArgumentException($"unsupported filter {column}={condition}");
                filters.Add((column, condition.Substring(3)));
            }
            return filters;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 54321;
            int at = Array.IndexOf(args, "--port");
            if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1]);
            using var server = new RestServer(port);
            server.Start();
            Console.WriteLine($"Supabase stand-in: http://127.0.0.1:{port}/rest/v1/");
            Task.Delay(-1).Wait();
        }
    }
}
