/*
 * Checks start-up. A new save gets the first stage with its default script, and a second start
 * over the kept folder resumes from the save file. It also checks the coin cheat keys, the window
 * size, and that the scripts folder opens through the desktop opener found on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class StartTests
{
    [Fact]
    public void NewSaveBuildsStageZeroAndTheNextStartResumesFromTheEncryptedSave()
    {
        var first = new GameScene();
        Assert.Equal("Stage #1", first.Text("StageText"));
        Assert.Equal("Coins: 0", first.Text("CoinsText"));
        Assert.Equal("Play", first.Text("PlayButton/Label"));
        // A new save unlocks only MoveForward, writes a one-move worker1.txt and places one
        // Character.
        Assert.Equal(new[] { "MoveForward" }, first.game.currentGameData.progressData.activatedFunctions.Keys);
        Assert.Equal("MoveForward();\n", File.ReadAllText(Path.Combine(first.scriptsFolder, "worker1.txt")));
        Assert.Single(Object.FindObjectsOfType<Character>(false));

        first.game.currentGameData.progressData.collectedCoins = 7;
        first.game.currentGameData.progressData.stageIndex = 1;
        Object.FindObjectsOfType<SaveManager>(false).Single().Save();
        var saveFile = Path.Combine(Application.persistentDataPath, "free.me");
        // The save file does not contain the field name as plain text.
        Assert.DoesNotContain("collectedCoins", File.ReadAllText(saveFile));
        // The folder is kept, so the second scene reads what was saved above. Stage index 1 shows
        // as Stage #2 with 7 coins, and that stage is 4 tiles wide.
        first.Close(true);

        using (var second = new GameScene(first.folder))
        {
            Assert.Equal("Stage #2", second.Text("StageText"));
            Assert.Equal("Coins: 7", second.Text("CoinsText"));
            Assert.Equal(4, second.game.currentStageData.tiles.GetLength(0));
        }
    }

    [Fact]
    public void CheatKeysWindowSizeAndScriptsFolder()
    {
        using (var scene = new GameScene())
        {
            // Backspace alone adds nothing. With LeftShift held it adds 1000 coins.
            scene.Do("key Backspace");
            Assert.Equal("Coins: 0", scene.Text("CoinsText"));
            scene.Do("key LeftShift Backspace");
            Assert.Equal("Coins: 1000", scene.Text("CoinsText"));

            Assert.Equal((1280, 720), (Screen.width, Screen.height));

            // A recording opener in place of the desktop's.
            var opened = Path.Combine(scene.folder, "opened");
            // The script is named xdg-open and placed first on PATH, so whatever path the game
            // hands it is written to the opened file.
            var opener = Path.Combine(scene.folder, "xdg-open");
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > " + opened + "\n");
            Process.Start("chmod", "+x " + opener).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", scene.folder + ":" + path);
            try
            {
                scene.Do("click ScriptsButton");
                Assert.True(FrameLoop.RunUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, 5), "the opener was not called");
            }
            finally
            {
                // PATH is restored in finally, even if the wait fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            var openedFolder = File.ReadAllText(opened).Trim();
            // The path passed to the opener must be scriptsFolderAddress, and that folder must
            // hold worker1.txt.
            Assert.Equal(scene.game.scriptsFolderAddress, openedFolder);
            Assert.True(File.Exists(Path.Combine(openedFolder, "worker1.txt")));
        }
    }
}
