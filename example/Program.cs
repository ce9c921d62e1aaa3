// The start: `dotnet run --project example -- [Scene] [--test-mode]`. Does Unity's part: makes the persistent objects,
// loads the scene, runs the frames in real time and prints the screen as text. Standard input, a line a command:
// a KeyCode name (DownArrow, Return, Escape…) presses that key for one frame; `click NAME` clicks that object's Button.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        string scene = "Lobby";
        bool testMode = false;
        foreach (string arg in args)
        {
            if (arg == "--test-mode") testMode = true;
            else scene = arg;
        }

        string url = Environment.GetEnvironmentVariable("SUPABASE_URL");
        GameScenes.Boot(string.IsNullOrEmpty(url) ? GameScenes.DefaultSupabaseUrl : url,
            Environment.GetEnvironmentVariable("SUPABASE_KEY") ?? "", FindDataDir());
        ScreenPrinter.Attach(Console.Out);

        EngineHost.LoadFirstScene(scene);
        if (testMode)
        {
            MonoBehaviour manager = GameScenes.SceneManagerBehaviour();
            manager?.GetType().GetField("testMode").SetValue(manager, true);
        }

        var commands = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Enqueue(line.Trim());
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            while (commands.TryDequeue(out string command)) Run(command);
            double now = clock.Elapsed.TotalSeconds;
            EngineHost.RunFrame((float)(now - last));
            last = now;
            Thread.Sleep(16);
        }
    }

    private static void Run(string command)
    {
        if (command.StartsWith("click "))
        {
            string name = command.Substring(6).Trim();
            if (!EngineHost.Click(name)) Console.WriteLine($"(нет активной кнопки {name})");
        }
        else if (Enum.TryParse(command, out KeyCode key)) EngineHost.PressKey(key);
        else if (command.Length > 0) Console.WriteLine($"(неизвестная команда: {command})");
    }

    public static string FindDataDir()
    {
        foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "data", "questions.json"))) return Path.Combine(dir.FullName, "data");
        return Path.Combine(Directory.GetCurrentDirectory(), "data");
    }
}

/// <summary>Prints the screen as text: scene loads, each change of a shown text, shown and hidden objects, the selection, the log.</summary>
public static class ScreenPrinter
{
    public static void Attach(TextWriter output)
    {
        var shown = new Dictionary<string, string>();
        EngineHost.SceneLoaded += scene =>
        {
            shown.Clear();
            output.WriteLine($"=== СЦЕНА: {scene} ===");
        };
        EngineHost.TextChanged += (source, text) =>
        {
            string path = PathOf(((Component)source).transform);
            if (shown.TryGetValue(path, out string before) && before == text) return;
            shown[path] = text;
            output.WriteLine($"{source.name}: {text?.Replace("\n", " | ").TrimEnd(' ', '|')}");
        };
        EngineHost.ActiveChanged += (go, active) => output.WriteLine($"[{(active ? "показан" : "скрыт")}] {go.name}");
        EngineHost.SelectionChanged += go => output.WriteLine($"[выбрано] {(go == null ? "—" : go.name)}");
        EngineHost.LogMessage += (type, message) => output.WriteLine($"[{type}] {message}");
    }

    // Путь объекта с номерами среди соседей: перерисованный список не печатается заново
    private static string PathOf(Transform t) =>
        t.parent == null ? t.name : $"{PathOf(t.parent)}/{t.GetSiblingIndex()}:{t.name.Replace("(Clone)", "")}";
}
