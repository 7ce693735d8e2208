// The host's part: does what the game and BepInEx do for the plug-in, and no more. Builds the
// game's world from the stand-ins in stubs/, starts BepInEx's chain loader (unless --no-mod),
// then runs the frame loop in real time (about 60 frames a second) while it reads one command a
// line from standard input (see README.md); at the end of input it quits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

static class Program
{
    /// <summary>
    /// Handed from the stdin reader thread to the frame loop. CompleteAdding marks the end of
    /// input.
    /// </summary>
    static readonly BlockingCollection<string> Input = new BlockingCollection<string>();

    static int Main(string[] args)
    {
        string data = null, nick = "Player", room = null;
        int relay = 0;
        bool mod = true;
        // Options are read in order, and each value option takes the next argument. An unknown
        // option ends the run with exit code 2.
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--data": data = args[++i]; break;
                case "--name": nick = args[++i]; break;
                case "--room": room = args[++i]; break;
                case "--relay": relay = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--no-mod": mod = false; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        if (data == null) { Console.Error.WriteLine("usage: --data DIR [--name NICK] [--room ROOM --relay PORT] [--no-mod]"); return 2; }

        // Order: Paths must be set before a plug-in builds its config path. World.Start sets
        // SceneContents and Net.Start subscribes to sceneLoaded, both before the first LoadScene.
        // Plug-ins are added before that load as well.
        Paths.SetGameRoot(data);
        World.Start(nick);
        Net.Start(nick, relay);
        if (mod) BepInEx.Bootstrap.Chainloader.Start(AppContext.BaseDirectory);
        SceneManager.LoadScene(World.FirstLevel);
        if (room != null) Net.Join(room);

        // A background thread, so a blocked ReadLine does not keep the process alive after the
        // loop ends.
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) Input.Add(line);
            Input.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0, waitUntil = 0;
        while (true)
        {
            // During a wait no command is taken, but frames keep running.
            if (clock.Elapsed.TotalSeconds >= waitUntil)
            {
                // IsCompleted is true only once input has ended and every line has been taken.
                if (Input.IsCompleted) break;
                // At most one command per frame.
                if (Input.TryTake(out var line))
                {
                    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 0 && words[0] == "quit") break;
                    if (words.Length == 0) { }
                    else if (words[0] == "wait") waitUntil = clock.Elapsed.TotalSeconds + double.Parse(words[1], CultureInfo.InvariantCulture);
                    else Run(words);
                }
            }
            double now = clock.Elapsed.TotalSeconds;
            // The delta is capped at 0.1 s. Example: a 0.5 s stall yields a single frame of 0.1,
            // not 0.5.
            Engine.Frame((float)Math.Min(0.1, now - last));
            last = now;
            // Sleeps the rest of a 1/60 s frame measured from its start. Example: 4 ms of work
            // gives about a 12 ms sleep; an overrun is clamped to 0.
            Thread.Sleep(Math.Max(0, (int)((now + 1.0 / 60 - clock.Elapsed.TotalSeconds) * 1000)));
        }
        Engine.Quit();
        Console.Out.Flush();
        return 0;
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same under any locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Run(string[] w)
    {
        switch (w[0])
        {
            case "press":
                // A bare key name gets the keyboard prefix: "e" becomes "<Keyboard>/e". A full
                // path such as "<Mouse>/middleButton" passes through unchanged.
                string path = w[1].StartsWith("<") ? w[1] : "<Keyboard>/" + w[1];
                if (!InputSystem.Press(path)) Console.WriteLine("no such control: " + path);
                break;
            case "hud":
                Console.WriteLine("--- hud ---");
                // Each distinct string is printed once, with rich-text tags such as <b> stripped.
                foreach (var text in GUI.Drawn.Distinct()) Console.WriteLine(Regex.Replace(text, "<[^>]*>", ""));
                Console.WriteLine("--- end ---");
                break;
            case "scene": SceneManager.LoadScene(w[1]); break;
            case "move": World.Move(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
            case "audio": World.PrintAudio(); break;
            case "pause": case "back": case "click": case "slider": case "page": Menu.Run(w); break;
            case "join": case "leave": case "offline": case "die": case "zombify": case "revive": case "look": case "cinematic": Net.Run(w); break;
            default: Console.WriteLine("unknown command: " + string.Join(" ", w)); break;
        }
    }
}
