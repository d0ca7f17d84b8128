// The start: does the hosts' part. It boots the game's stand-in in a game folder, loads the plug-in
// the way BepInEx's chainloader does, hosts (or joins) a game and lands on a moon, then runs the
// commands read from standard input, one a line.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

internal static class Program
{
    private static int Main(string[] args)
    {
        string game = "game";
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--game") game = args[i + 1];
            if (args[i] == "--port") GameBoot.Port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            if (args[i] == "--join") GameBoot.JoinPort = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
        }

        GameBoot.Boot(Path.GetFullPath(game));
        Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "JetCheat.dll"));
        GameBoot.Intro();
        // The mod's own test runs drive the game by themselves and end it with Application.Quit.
        if (Array.Exists(args, a => a == "-jetcheat-autotest" || a == "-jetcheat-lookcheck"))
        {
            Engine.RunUntil(() => Engine.QuitRequested, 3600f);
            Console.WriteLine(Engine.QuitRequested ? "Game closed." : "Game still running after an hour; stopped.");
            return 0;
        }

        if (!GameBoot.HostAndLand(300f))
        {
            Console.WriteLine("The ship did not land.");
            return 1;
        }

        Console.WriteLine("Ship landed on " + StartOfRound.Instance.currentLevel.PlanetName + ".");
        string line;
        while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }

            if (words[0] == "quit")
            {
                break;
            }

            Run(words);
        }

        Console.WriteLine("Game closed.");
        return 0;
    }

    private static void Run(string[] words)
    {
        switch (words[0])
        {
            case "hold":
            case "release":
                for (int i = 1; i < words.Length; i++) Set(words[i], words[0] == "hold");
                Engine.Frame();
                break;
            case "press":
                for (int i = 1; i < words.Length; i++) Set(words[i], true);
                Engine.Frame();
                for (int i = 1; i < words.Length; i++) Set(words[i], false);
                Engine.Frame();
                break;
            case "mouse":
                Mouse.current.SetDelta(new Vector2(Number(words, 1), Number(words, 2)));
                Engine.Frame();
                break;
            case "click":
                GUI.QueueClick(Number(words, 1), Number(words, 2));
                Engine.Frame();
                break;
            case "wait":
                Engine.Wait(Number(words, 1));
                break;
            case "frames":
                Engine.Frames((int)Number(words, 1));
                break;
            case "screen":
                foreach (var (rect, text) in GUI.Drawn)
                {
                    Console.WriteLine("  [" + (int)rect.x + "," + (int)rect.y + "] " + text.Replace("\n", " | "));
                }
                break;
            default:
                Console.WriteLine("Unknown command: " + words[0]);
                break;
        }
    }

    // Keys by their InputSystem names; LeftButton and RightButton are the mouse's.
    private static void Set(string name, bool down)
    {
        if (name == "LeftButton" || name == "RightButton")
        {
            Mouse.current.SetButton(name == "LeftButton" ? 0 : 1, down);
        }
        else if (Enum.TryParse(name, true, out Key key))
        {
            Keyboard.current.Set(key, down);
        }
        else
        {
            Console.WriteLine("Unknown key: " + name);
        }
    }

    private static float Number(string[] words, int index)
    {
        return index < words.Length ? float.Parse(words[index], CultureInfo.InvariantCulture) : 0f;
    }
}
