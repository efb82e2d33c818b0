using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PaintHide.Game;
using PaintHide.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PaintHide.Tests
{
    // The program as the player starts it (the start class Avvio builds the scene), driven as a
    // person would: press what the screen shows, wait, read the screen. One game per test.
    public sealed class Gioco : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Home = Path.Combine(Path.GetTempPath(), "ph-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Exceptions = new List<string>();
        readonly List<Process> servers = new List<Process>();

        public Gioco(params (string name, string value)[] env)
        {
            EngineHost.Reset();
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("PAINTHIDE_HOME", Home);
            Environment.SetEnvironmentVariable("PAINTHIDE_DATA_DIR", Path.Combine(Home, "dati"));
            foreach (var (name, value) in env) Environment.SetEnvironmentVariable(name, value);
            ForgetStatics();
            // The map server is not reachable: the game uses the list it saved, the stand-in's list.
            Directory.CreateDirectory(Application.persistentDataPath);
            File.Copy(Path.Combine(Root, "stubs/Mappe/elenco.json"), Path.Combine(Application.persistentDataPath, "elenco.json"), true);
            Application.logMessageReceived += Log;
            PaintHide.Core.Lingua.Scegli("it");
            EngineHost.Boot(new[] { "test" }, typeof(GameRound).Assembly);
            EngineHost.Frame(1 / 30f);   // the first frame: the screen a person sees
        }

        void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Exception) lock (Exceptions) Exceptions.Add(message + "\n" + stack);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= Log;
            EngineHost.Reset();
            foreach (var p in servers) { try { p.Kill(true); } catch (InvalidOperationException) { } p.Dispose(); }
            ForgetStatics();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }

        // What the game reads once per process (mode, room folder, profile store, ban list, loaded clothes
        // prefabs, which the engine's reset destroyed) is read again, and the server's rate limits (timed
        // by a clock each test restarts) start afresh.
        internal static void ForgetStatics()
        {
            ((System.Collections.IDictionary)typeof(PaintHide.Player.VestitiGiocatore).GetField("caricati", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            var moderazione = typeof(Moderazione);
            moderazione.GetField("elenco", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Activator.CreateInstance(moderazione.GetNestedType("Elenco", BindingFlags.NonPublic | BindingFlags.Public)));
            moderazione.GetField("prossimaLettura", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            ((System.Collections.IDictionary)typeof(LimitiServer).GetField("conteggi", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            foreach (string f in new[] { "modo", "nome", "cartella", "postiLobby", "spots" })
                typeof(Stanze).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(ProfileService).GetField("store", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        static string FindRoot()
        {
            string d = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "PaintHide.slnx"))) d = Path.GetDirectoryName(d);
            return d;
        }

        // Steps frames (simulated time) until the condition holds; false if it never does.
        public bool Until(Func<bool> condition, float seconds, float dt = 1 / 30f)
        {
            for (float t = 0; t < seconds; t += dt)
            {
                if (condition()) return true;
                EngineHost.Frame(dt);
            }
            return condition();
        }

        // Steps frames while real time passes, for traffic with another process.
        public bool UntilReal(Func<bool> condition, float seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (condition()) return true;
                EngineHost.Frame(1 / 60f);
                Thread.Sleep(5);
            }
            return condition();
        }

        public void Wait(float seconds) => Until(() => false, seconds);

        // The active texts of the screen, as the host's `screen` shows them.
        public string Screen => string.Join("\n", UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None)
            .Where(t => t.enabled && t.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text));

        // Presses the active button whose label or name holds the text, as a person would.
        public void Press(string what)
        {
            var button = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(t => t.gameObject.activeInHierarchy && t.GetComponents<Component>().Any(c => c is IPointerClickHandler)
                            && (!(t.GetComponent<Selectable>() is Selectable s) || s.interactable))
                .FirstOrDefault(t => t.name.Contains(what) || t.GetComponentsInChildren<Text>().Any(x => x.text.Contains(what)));
            if (button == null) throw new InvalidOperationException("no button " + what + " on the screen:\n" + Screen);
            EventSystem.HostClick(button.gameObject);
            EngineHost.Frame(1 / 30f);
        }

        // "Gioca da solo con i bot": waits for this player, the three bots and the game's HUD.
        public PlayerNetwork PlaySolo()
        {
            Press("Gioca da solo con i bot");
            Xunit.Assert.True(Until(() => PlayerNetwork.Local != null && PlayerNetwork.All.Count == 4
                                          && UnityEngine.Object.FindFirstObjectByType<PaintHide.UI.GameHud>() != null, 20), Screen);
            return PlayerNetwork.Local;
        }

        // The game as its own process (`play` with these arguments and the map list stand-in), its
        // output collected in Output; it shares the test's PAINTHIDE_DATA_DIR.
        public readonly System.Text.StringBuilder Output = new System.Text.StringBuilder();

        public Process Play(ushort port, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(Root, "play/bin/Debug/net10.0/play.dll"));
            foreach (string a in args.Concat(new[] { "-mappe", Path.Combine(Root, "stubs/Mappe") })) info.ArgumentList.Add(a);
            if (port != 0) info.Environment["PORT"] = port.ToString();
            info.Environment["PAINTHIDE_HOME"] = Path.Combine(Home, "play" + port);
            info.Environment["PAINTHIDE_DATA_DIR"] = Path.Combine(Home, "dati");
            var p = Process.Start(info);
            DataReceivedEventHandler add = (_, e) => { if (e.Data != null) lock (Output) Output.AppendLine(e.Data); };
            p.OutputDataReceived += add;
            p.ErrorDataReceived += add;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            servers.Add(p);
            return p;
        }

        // A dedicated server of the game: `play -batchmode` with the given arguments.
        public Process Server(ushort port, params string[] args) => Play(port, new[] { "-batchmode" }.Concat(args).ToArray());
    }
}
