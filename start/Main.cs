using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using ProcessCommunication;
using UnityEngine;

/// <summary>
/// Plays the host's part: sets the paths, builds the scene, then runs the frame loop and carries out
/// the player's input from standard input, one command a frame, until `quit` or the end of input.
/// </summary>
public static class Program
{
    public const int defaultCompanionPort = 47110;

    public static void Main(string[] args)
    {
        Application.dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
        Application.persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "GridIdle", "Game");
        var portOption = Array.IndexOf(args, "--port");
        var companion = new ProcessCommunicationManager.Settings
        {
            host = "127.0.0.1",
            port = portOption >= 0 ? int.Parse(args[portOption + 1]) : defaultCompanionPort,
        };

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                commands.Add(line);
            }
            commands.Add("quit");
        }) { IsBackground = true }.Start();

        var resumeAt = 0f;
        FrameLoop.onFrameStart += () =>
        {
            if (Time.unscaledTime < resumeAt || !commands.TryTake(out var command))
            {
                return;
            }
            if (command.StartsWith("wait "))
            {
                resumeAt = Time.unscaledTime + float.Parse(command.Substring(5));
            }
            else
            {
                PlayerInput.Execute(command);
            }
        };

        Scene.Build(companion);
        FrameLoop.Run();
        Environment.Exit(0);
    }
}
