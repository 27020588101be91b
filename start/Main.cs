using System;
using System.IO;
using System.Threading;
using UnityEngine;

/// <summary>
/// Plays the host's part: sets the paths, then runs the frame loop until `quit` or the end of input.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        Application.dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
        Application.persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "GridIdle", "Game");

        var input = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
            }
            quit = true;
        }) { IsBackground = true };
        input.Start();

        while (!quit)
        {
            FrameLoop.Frame();
            FrameLoop.WaitForNextFrame();
        }
        FrameLoop.Quit();
    }

    static volatile bool quit;
}
