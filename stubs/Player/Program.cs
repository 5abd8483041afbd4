// Stand-in for the Unity player (not Unity): creates the first lobby, runs frames in real time and is the keyboard, mouse and screen.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using DorraVel.Game;
using DorraVel.Net;
using UnityEngine;
using UnityEngine.UI;

namespace DorraVel.Player
{
    /// <summary>
    /// player [--host H] [--port P] [--account URL] [--direct [--dev-secret S | --user U --pass P]]
    /// Commands on stdin, one a line, carried out in order between frames:
    ///   wait SECONDS · click PATH · type PATH TEXT · key KEYCODE [SECONDS] · mouse BUTTON · look DX DY · wheel DY · screen · quit
    /// </summary>
    static class Program
    {
        const double FrameSeconds = 1.0 / 60.0;
        const double MaxDeltaTime = 1.0 / 3.0;

        static readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        static double _waitUntil;
        static double _releaseAt;
        static int _holdFrames;
        static KeyCode? _heldKey;
        static int? _heldButton;

        static int Main(string[] args)
        {
            string host = GameBootstrap.LobbyHost;
            int port = GameBootstrap.LobbyPort;
            string account = GameBootstrap.AccountUrl;
            bool direct = false;
            string devSecret = null, user = null, pass = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--host": host = value; i++; break;
                    case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    case "--account": account = value; i++; break;
                    case "--direct": direct = true; break;
                    case "--dev-secret": devSecret = value; i++; break;
                    case "--user": user = value; i++; break;
                    case "--pass": pass = value; i++; break;
                    default:
                        Console.Error.WriteLine("usage: player [--host H] [--port P] [--account URL] [--direct [--dev-secret S | --user U --pass P]]");
                        return 2;
                }
            }

            GameBootstrap.LobbyHost = host;
            GameBootstrap.LobbyPort = port;
            GameBootstrap.AccountUrl = account;
            if (direct) StartDirect(host, port, account, devSecret, user, pass);
            else
            {
                // As CyberMatchBootstrap.ReturnToLobby does.
                var lobby = new GameObject("[DorraVel] Lobby");
                UnityEngine.Object.DontDestroyOnLoad(lobby);
                lobby.AddComponent<GameBootstrap>();
            }

            new Thread(ReadInput) { IsBackground = true }.Start();
            Run();
            // Quitting destroys every object (OnDestroy disposes the clients).
            EngineHost.Reset();
            return 0;
        }

        /// <summary>A scene object with CyberMatchBootstrap set to Client mode, as its Inspector fields would be.</summary>
        static void StartDirect(string host, int port, string account, string devSecret, string user, string pass)
        {
            var go = new GameObject("[DorraVel] Match");
            go.SetActive(false);
            if (string.IsNullOrEmpty(devSecret))
            {
                var acc = go.AddComponent<LorvaroAccountClient>();
                acc.BaseUrl = account;
            }
            var boot = go.AddComponent<CyberMatchBootstrap>();
            boot.Mode = MatchMode.Client;
            boot.ServerHost = host;
            boot.ServerPort = port;
            boot.DevTicketSecret = devSecret ?? "";
            boot.AccountUser = user ?? "";
            boot.AccountPass = pass ?? "";
            go.SetActive(true);
        }

        static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) Commands.Enqueue(line);
            Commands.Enqueue("quit");
        }

        static void Run()
        {
            double last = Clock.Elapsed.TotalSeconds;
            while (true)
            {
                double frameStart = Clock.Elapsed.TotalSeconds;
                if (Holding && _holdFrames <= 0 && frameStart >= _releaseAt) Release();
                while (!Holding && frameStart >= _waitUntil && Commands.TryDequeue(out var line))
                {
                    if (!Execute(line.Trim(), frameStart)) return;
                }

                EngineHost.Step((float)Math.Min(frameStart - last, MaxDeltaTime));
                last = frameStart;
                if (Holding) _holdFrames--;

                double rest = frameStart + FrameSeconds - Clock.Elapsed.TotalSeconds;
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }

        static bool Holding { get { return _heldKey.HasValue || _heldButton.HasValue; } }

        static void Release()
        {
            if (_heldKey.HasValue) EngineHost.SetKey(_heldKey.Value, false);
            if (_heldButton.HasValue) EngineHost.SetMouseButton(_heldButton.Value, false);
            _heldKey = null;
            _heldButton = null;
        }

        /// <summary>Carries out one command; false on quit.</summary>
        static bool Execute(string line, double now)
        {
            if (line.Length == 0) return true;
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "wait":
                    _waitUntil = now + double.Parse(rest, CultureInfo.InvariantCulture);
                    return true;
                case "click":
                    Click(rest);
                    return true;
                case "type":
                    Type(rest);
                    return true;
                case "key":
                    PressKey(rest, now);
                    return true;
                case "mouse":
                    _heldButton = int.Parse(rest, CultureInfo.InvariantCulture);
                    EngineHost.SetMouseButton(_heldButton.Value, true);
                    _holdFrames = 1;
                    _releaseAt = now;
                    return true;
                case "look":
                    var d = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    EngineHost.MoveMouse(float.Parse(d[0], CultureInfo.InvariantCulture), float.Parse(d[1], CultureInfo.InvariantCulture));
                    return true;
                case "wheel":
                    EngineHost.Scroll(float.Parse(rest, CultureInfo.InvariantCulture));
                    return true;
                case "screen":
                    PrintScreen();
                    return true;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("[player] unknown command: " + line);
                    return true;
            }
        }

        static void PressKey(string args, double now)
        {
            var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            KeyCode key;
            if (parts.Length == 0 || !Enum.TryParse(parts[0], true, out key))
            {
                Console.WriteLine("[player] unknown key: " + args);
                return;
            }
            double hold = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 0.0;
            EngineHost.SetKey(key, true);
            _heldKey = key;
            _holdFrames = 1;
            _releaseAt = now + hold;
        }

        static void Click(string path)
        {
            var button = Find<Button>(path);
            if (button == null) { Console.WriteLine("[player] no active button: " + path); return; }
            if (!button.interactable) { Console.WriteLine("[player] button not interactable: " + path); return; }
            // Clicking elsewhere takes the keyboard focus off an input field.
            EngineHost.Focus(null);
            try
            {
                // The button's onClick is invoked directly, whereas Unity delivers a click as a
                // pointer event through the EventSystem. Only the active and interactable checks
                // above stand in for that path.
                button.onClick.Invoke();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
        }

        static void Type(string args)
        {
            int sp = args.IndexOf(' ');
            string path = sp < 0 ? args : args.Substring(0, sp);
            string text = sp < 0 ? "" : args.Substring(sp + 1);
            var field = Find<InputField>(path);
            if (field == null) { Console.WriteLine("[player] no active input field: " + path); return; }
            // The text is assigned in one step and the field is focused, with no key events; in
            // Unity, typing into a focused InputField arrives as keystrokes.
            field.text = text;
            EngineHost.Focus(field);
        }

        static void PrintScreen()
        {
            Console.WriteLine("[screen]");
            foreach (var go in EngineHost.AllObjects)
            {
                if (!go.activeInHierarchy) continue;
                var t = go.GetComponent<Text>();
                if (t == null || !t.enabled) continue;
                Console.WriteLine(EngineHost.PathOf(go.transform) + ": " + t.text.Replace("\n", "\\n"));
            }
            Console.WriteLine("[/screen]");
        }

        /// <summary>The component on an active object whose path ends with path.</summary>
        static T Find<T>(string path) where T : Component
        {
            foreach (var go in EngineHost.AllObjects)
            {
                if (!go.activeInHierarchy) continue;
                var c = go.GetComponent<T>();
                if (c == null) continue;
                string p = EngineHost.PathOf(go.transform);
                if (p == path || p.EndsWith("/" + path, StringComparison.Ordinal)) return c;
            }
            return null;
        }
    }
}
