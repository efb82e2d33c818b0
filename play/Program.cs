// The host's part of the engine stand-in: runs the player in real time with the game's own
// command-line arguments, reads typed commands and prints what the screen shows.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class Program
{
    const float FrameTime = 1f / 60f;
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static double last;

    static int Main(string[] args)
    {
        bool batch = args.Contains("-batchmode");
        EngineHost.Boot(new[] { "play" }.Concat(args).ToArray(), typeof(PaintHide.Game.GameRound).Assembly);
        last = clock.Elapsed.TotalSeconds;
        var commands = new BlockingCollection<string>();
        if (!batch)
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
                commands.Add("quit");
            }) { IsBackground = true }.Start();
        }
        Step();   // the first frame, the screen a person sees, comes before any typed command
        while (!EngineHost.HasQuit)
        {
            if (commands.TryTake(out string command) && !Run(command.Trim())) break;
            Step();
        }
        return EngineHost.ExitCode;
    }

    // One frame in real time.
    static void Step()
    {
        double now = clock.Elapsed.TotalSeconds;
        double wait = last + FrameTime - now;
        if (wait > 0) { Thread.Sleep(TimeSpan.FromSeconds(wait)); now = clock.Elapsed.TotalSeconds; }
        EngineHost.Frame((float)Math.Min(now - last, 0.1));
        last = now;
    }

    static void Wait(float seconds)
    {
        double end = clock.Elapsed.TotalSeconds + seconds;
        do Step(); while (clock.Elapsed.TotalSeconds < end && !EngineHost.HasQuit);
    }

    static bool Run(string line)
    {
        if (line.Length == 0) return true;
        string[] w = line.Split(' ', 2);
        string rest = w.Length > 1 ? w[1] : "";
        string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (w[0])
        {
            case "quit": return false;
            case "screen": Console.WriteLine(Screen()); break;
            case "wait": Wait(Seconds(a, 0, 1f)); break;
            case "click": Click(rest); break;
            case "type": Keyboard.HostType(rest + "\n"); Wait(0.1f); break;
            case "key":
                if (!Enum.TryParse(a.FirstOrDefault(), true, out Key key)) { Console.WriteLine("? key " + rest); break; }
                Keyboard.HostSet(key, true); Wait(Seconds(a, 1, 0.1f)); Keyboard.HostSet(key, false); Wait(0.05f);
                break;
            case "mouse":
                int button = a.FirstOrDefault() == "right" ? 1 : 0;
                Mouse.HostButton(button, true); Wait(Seconds(a, 1, 0.1f)); Mouse.HostButton(button, false); Wait(0.05f);
                break;
            case "look": Mouse.HostDelta(new Vector2(Seconds(a, 0, 0), Seconds(a, 1, 0))); Wait(0.05f); break;
            default: Console.WriteLine("? " + line + "  (screen, click <text>, type <text>, key <Key> [s], mouse <left|right> [s], look <dx> <dy>, wait <s>, quit)"); break;
        }
        return true;
    }

    static float Seconds(string[] a, int i, float otherwise)
        => a.Length > i && float.TryParse(a[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : otherwise;

    // The active UI in hierarchy order: texts, input fields and buttons.
    static string Screen()
    {
        var sb = new StringBuilder();
        foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
                     .Concat(Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Select(c => c.transform.root.gameObject)).Distinct())
            Show(root.transform, sb);
        return sb.ToString().TrimEnd();
    }

    static void Show(Transform t, StringBuilder sb)
    {
        if (!t.gameObject.activeInHierarchy) return;
        var field = t.GetComponent<InputField>();
        var button = Pressable(t.gameObject);
        if (field != null) sb.AppendLine($"[input {t.name}: {field.text}]");
        else if (button != null) sb.AppendLine($"[button {Label(t)}{(Enabled(button) ? "" : " (off)")}]");
        else if (t.GetComponent<Text>() is Text text && text.enabled && !string.IsNullOrWhiteSpace(text.text)) sb.AppendLine(Plain(text.text));
        if (field != null || button != null) return;
        for (int i = 0; i < t.childCount; i++) Show(t.GetChild(i), sb);
    }

    // What a person can press: a component that takes clicks (Button, the game's own buttons).
    static Component Pressable(GameObject go) => go.GetComponents<Component>().FirstOrDefault(c => c is IPointerClickHandler);

    static bool Enabled(Component c) => !(c is Selectable s) || s.interactable;

    static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");

    static string Label(Transform t)
    {
        string text = string.Join(" ", t.GetComponentsInChildren<Text>().Where(x => !string.IsNullOrWhiteSpace(x.text)).Select(x => Plain(x.text)));
        return text.Length > 0 ? text.Replace('\n', ' ') : t.name;
    }

    static void Click(string what)
    {
        var button = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Select(t => Pressable(t.gameObject)).Where(c => c != null && c.gameObject.activeInHierarchy && Enabled(c))
            .OrderBy(c => Label(c.transform).Equals(what, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .FirstOrDefault(c => Label(c.transform).IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0 || c.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0);
        if (button == null) { Console.WriteLine("? no button " + what); return; }
        EventSystem.HostClick(button.gameObject);
        Wait(0.1f);
    }
}
