/*
 * Builds the game's scene on a private copy of its Assets folder, then lets tests send input
 * commands, step frames and read on-screen text. The constructor copies the assets if needed,
 * points the Application paths at the folder, builds the scene and waits until the stage is ready
 * to play. Do runs one command and then one frame, so each command's effect is visible to the next
 * assertion. Close aborts running scripts and stops the frame loop. When keepFolder is set, a
 * second GameScene over the same folder starts from whatever the first one saved there.
 */
using System;
using System.IO;
using System.Linq;
using ProcessCommunication;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The scene the start builds, on copies of the game's data in a temporary folder, driven with the
/// player's input commands.
/// </summary>
public sealed class GameScene : IDisposable
{
    /// <summary>
    /// Root of this scene's data: Assets holds the game files and save/Game holds persistent data.
    /// </summary>
    public readonly string folder;
    public GridIdleGame game;

    public GameScene(string folder = null)
    {
        // Unless a folder is passed in, each scene gets a new temporary folder named with a GUID.
        this.folder = folder ?? Path.Combine(Path.GetTempPath(), "grididle-" + Guid.NewGuid().ToString("N"));
        var assets = Path.Combine(this.folder, "Assets");
        // Assets are copied only when the folder has none, so reopening a kept folder keeps the
        // stages, scripts and translation files the earlier scene changed.
        if (!Directory.Exists(assets))
        {
            CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets"), assets);
        }
        FrameLoop.Clear();
        Application.dataPath = assets;
        Application.persistentDataPath = Path.Combine(this.folder, "save", "Game");
        // companionPort is static and public, so a test can change it before building a scene; by
        // default it is 1.
        Scene.Build(new ProcessCommunicationManager.Settings { host = "127.0.0.1", port = companionPort });
        // Single throws unless the built scene holds exactly one active GridIdleGame.
        game = Object.FindObjectsOfType<GridIdleGame>(false).Single();
        WaitUntilReady();
    }

    public static int companionPort = 1;

    /// <summary>
    /// Copies recursively. File.Copy does not overwrite and would throw on an existing file, which
    /// the Directory.Exists check in the constructor avoids.
    /// </summary>
    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }
        foreach (var directory in Directory.GetDirectories(from))
        {
            CopyFolder(directory, Path.Combine(to, Path.GetFileName(directory)));
        }
    }

    public string scriptsFolder => Path.Combine(Application.streamingAssetsPath, "scripts");

    /// <summary>
    /// Runs frames for up to 10 seconds until playState is readToPlay, and fails the test with the
    /// given message otherwise.
    /// </summary>
    public void WaitUntilReady() => Assert.True(FrameLoop.RunUntil(() => game.playState == GridIdleGame.PlayState.readToPlay, 10), "the stage did not load");

    public void Do(string command)
    {
        // The frame after each command lets the game react before the next command or assertion.
        PlayerInput.Execute(command);
        FrameLoop.Frame();
    }

    public string Look() => PlayerInput.Look();

    /// <summary>
    /// Look gives one "path: text" line per object. Text takes the single line whose path ends in
    /// "/" + objectName and returns what follows the first ": ". For example, "a/PlayButton/Label:
    /// Play" gives "Play". Single throws on zero matches or more than one.
    /// </summary>
    public string Text(string objectName) => Look().Split('\n').Single(line => line.Split(':')[0].EndsWith("/" + objectName)).Split(new[] { ": " }, 2, StringSplitOptions.None)[1];

    public string console => Text("ConsoleText");

    public void Unlock(params string[] commands)
    {
        foreach (var command in commands)
        {
            // Adding an entry marks the command as bought. A repeated name only overwrites its own
            // entry.
            game.currentGameData.progressData.activatedFunctions[command] = new IdleGameSave.ActivatedFunctionInfo();
        }
    }

    public void WriteScripts(params string[] scripts)
    {
        for (int i = 0; i < scripts.Length; i++)
        {
            // Script i is written to worker(i + 1).txt, so the first script is worker1.txt. Files
            // for workers past scripts.Length are left as they were.
            File.WriteAllText(Path.Combine(scriptsFolder, "worker" + (i + 1) + ".txt"), scripts[i]);
        }
    }

    /// <summary>
    /// Presses Play and waits until the run has ended.
    /// </summary>
    public void Play(float seconds = 20)
    {
        Do("click PlayButton");
        Assert.Equal(GridIdleGame.PlayState.playing, game.playState);
        // A run counts as ended only once playState has left playing and no abort is still in
        // progress.
        Assert.True(FrameLoop.RunUntil(() => game.playState != GridIdleGame.PlayState.playing && !game.isAbortingPlay, seconds), "the run did not end");
        // Frames keep running for one step time plus 0.2 s after the end, so the last step's
        // output has frames in which to appear.
        FrameLoop.RunFor(game.stepTime + 0.2f);
    }

    public void LoadStage(int index)
    {
        // The index is written into progress as well as loaded, so the game's progress data names
        // this stage too.
        game.currentGameData.progressData.stageIndex = index;
        game.LoadStageByIndex(index);
        WaitUntilReady();
    }

    /// <summary>
    /// Loads a stage made here: each object as "id x y direction", e.g. "worker 0 0 right".
    /// </summary>
    public void LoadStage(int width, int height, Func<int, int, int> zone, params string[] objects)
    {
        // Tiles are indexed [x, y], with x below width and y below height. zone(x, y) picks each
        // tile's zone.
        var stage = new GridIdleGame.StageData { tiles = new GridIdleGame.TileData[width, height] };
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                stage.tiles[x, y] = new GridIdleGame.TileData { zoneIndex = zone(x, y) };
            }
        }
        foreach (var words in objects.Select(o => o.Split(' ')))
        {
            // The first word is looked up among game.buildables by id, and its position there
            // becomes prefabIndex.
            var prefabIndex = Array.FindIndex(game.buildables, b => b.id == words[0]);
            var prefab = game.buildables[prefabIndex];
            stage.AddGridObject(new GridObjectData
            {
                objectType = prefab.gridObjectData.objectType,
                additionalPositions = new Vector2Int[0],
                gridPosition = new Vector2Int(int.Parse(words[1]), int.Parse(words[2])),
                prefabIndex = prefabIndex,
                lookDirection = (GridObjectData.LookDirection)Enum.Parse(typeof(GridObjectData.LookDirection), words.ElementAtOrDefault(3) ?? "up"),
                id = words[0],
                dataAsString = prefab.GetSpecialDataAsString(),
            });
        }
        game.LoadStageData(stage);
        WaitUntilReady();
    }

    /// <summary>
    /// Drops the scene; the folder stays for a next start when keepFolder is set.
    /// </summary>
    public void Dispose() => Close(false);

    public void Close(bool keepFolder)
    {
        // The true argument also finds inactive runners, so scripts are aborted before the loop
        // quits.
        Object.FindObjectsOfType<JintGameRunner>(true).FirstOrDefault()?.AbortRunning();
        FrameLoop.Quit();
        FrameLoop.Clear();
        // With keepFolder the folder stays on disk, and a later GameScene(folder) can load the
        // save written in it.
        if (!keepFolder && Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }
}
