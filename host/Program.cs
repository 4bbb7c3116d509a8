/*
 * Runs the game from typed commands. A background thread reads lines from standard input into a
 * blocking queue. The main loop runs any queued command first; otherwise it runs one frame and
 * sleeps to keep about 60 frames a second of wall-clock time. Each command advances frames itself
 * through the host. The loop ends when a quit is requested or when the input has ended and the
 * queue is empty, and the tree's exit code becomes the process's.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Godot;

namespace ProjectPinocchio.Host;

/// <summary>The start: runs the game on the engine stand-in, with typed commands for the devices and the screen.</summary>
public static class Program
{
    /// <summary>
    /// Shown by the help command, and by nothing else.
    /// </summary>
    private const string Help = """
        Commands (one a line):
          press <action>            press an input action (escape, hold_interaction, gamepad_interact, player_step_up, open_build_menu, ...)
          release <action>          release it
          tap <action>              press and release it
          hold <action> <seconds>   hold it for that long
          click <text|#n>           click a visible button by its text or its number on the screen
          rightclick <text|#n>      right-click a visible button
          type <text>               type into the focused text box
          slide <name> <value>      set a visible slider (e.g. _musicSlider 0.8)
          key <F2|F3>               press and release a key (the debug build's dev keys)
          mouse <x> <y>             move the mouse to a world position
          mouseclick                left click at the mouse position, in the world
          wait <seconds>            let the game run
          screen                    print the visible labels, text boxes, sliders and buttons
          help                      this list
          quit                      end the program
        """;

    public static int Main(string[] args)
    {
        var host = GameHost.Start();
        var commands = new BlockingCollection<string>();
        // A background thread, so a thread still blocked in ReadLine doesn't keep the process
        // alive after the loop ends.
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            // At end of input the queue is marked complete. Once it is drained, IsCompleted stops
            // the loop.
            commands.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        var clock = Stopwatch.StartNew();
        var frames = 0L;
        while (!host.Tree.QuitRequested)
        {
            // Queued commands come before frames, and continue skips the pacing, so a burst of
            // commands runs without sleeping.
            if (commands.TryTake(out var command))
            {
                Run(host, command.Trim());
                continue;
            }
            if (commands.IsCompleted) break;
            host.Frames(1);
            frames++;
            // How far the frame count is ahead of the wall clock, in milliseconds. For example, 30
            // frames should take 500 ms; if 480 ms have passed, the loop sleeps 20 ms. Frames run
            // inside commands aren't counted here, so afterwards the loop runs frames without
            // sleep until it catches up.
            var ahead = frames * GameHost.FrameTime * 1000 - clock.ElapsedMilliseconds;
            if (ahead > 0) Thread.Sleep((int)ahead);
            else if (ahead < -1000) { clock.Restart(); frames = 0; }
        }
        return host.Tree.ExitCode;
    }

    private static void Run(GameHost host, string line)
    {
        // Blank lines and lines starting with '#' are ignored, so command scripts can hold
        // comments.
        if (line.Length == 0 || line.StartsWith('#')) return;
        // Splits only once. rest keeps the full text with its spaces, for button text and typing;
        // args holds the separate words for numeric arguments.
        var parts = line.Split(' ', 2);
        var word = parts[0].ToLowerInvariant();
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The invariant culture reads "0.8" the same whatever the system locale.
        double Number(int i) => double.Parse(args[i], CultureInfo.InvariantCulture);
        try
        {
            switch (word)
            {
                case "press": host.Press(rest); break;
                case "release": host.Release(rest); break;
                case "tap": host.Tap(rest); break;
                // Needs an action and a number of seconds. A missing argument throws
                // IndexOutOfRangeException, which the catch below reports.
                case "hold": host.Hold(args[0], Number(1)); break;
                case "click": if (!host.Click(rest)) Console.WriteLine($"no visible button '{rest}'"); break;
                case "rightclick": if (!host.Click(rest, true)) Console.WriteLine($"no visible button '{rest}'"); break;
                case "type": if (!host.Type(rest)) Console.WriteLine("no text box"); break;
                case "slide": if (!host.Slide(args[0], Number(1))) Console.WriteLine($"no visible slider '{args[0]}'"); break;
                case "key":
                    // Key names are matched ignoring case; an unknown name throws
                    // ArgumentException, which is reported below.
                    var key = Enum.Parse<Key>(rest, true);
                    host.PressKey(key, true);
                    host.PressKey(key, false);
                    break;
                case "mouse": host.MoveMouse(new Vector2((float)Number(0), (float)Number(1))); break;
                case "mouseclick": host.MouseClick(); break;
                case "wait": host.Seconds(Number(0)); break;
                // The "--" line marks where the screen ends.
                case "screen": Console.Write(host.Screen()); Console.WriteLine("--"); break;
                case "help": Console.WriteLine(Help); break;
                // Only requests the quit; the main loop sees it at its next check.
                case "quit": host.Tree.Quit(); break;
                default: Console.WriteLine($"unknown command '{word}' (help lists them)"); break;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            // Only bad numbers, missing arguments and unknown enum names are reported here; any
            // other exception keeps propagating.
            Console.WriteLine($"bad arguments for '{word}' (help lists them)");
        }
    }
}
