/*
 * Checks settings kept outside the stage. The language is read from a settings file, with English
 * as the fallback, and can be switched at run time. The sound toggles are saved, and a second
 * start over the same folder must show and apply them. The audio fades are checked along the way.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class SettingsTests
{
    [Fact]
    public void TheSettingsFileChoosesTheLanguageEmptyCellsFallBackToEnglishAndTextsFollowAChange()
    {
        // The folder and settings file are made before the scene exists, so they are read on the
        // first start. GameScene then copies Assets in, because the folder has none yet.
        var folder = Path.Combine(Path.GetTempPath(), "grididle-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "save", "Outcore"));
        // With languageCode pt-BR the start-up texts below come out in Portuguese.
        File.WriteAllText(Path.Combine(folder, "save", "Outcore", "help.me"), "{\"languageCode\":\"pt-BR\"}");
        using (var scene = new GameScene(folder))
        {
            Assert.Equal("Fase #1", scene.Text("StageText"));
            Assert.Equal("Moedas: 0", scene.Text("CoinsText"));
            Assert.Equal("Jogar", scene.Text("PlayButton/Label"));
            Assert.Equal("Loja", scene.Text("StoreButton/Label"));
            var localization = Object.FindObjectsOfType<LocalizationManager>(false).Single();
            // While pt-BR is set, ConsoleTutorial still returns this English text.
            Assert.Equal("ConsoleLog(\"text\"); prints to the worker's console, shown with the worker's toggle.", localization.GetTranslation("ConsoleTutorial"));

            // A blank line and a closing newline in a translation file are passed over.
            File.AppendAllText(Path.Combine(Application.streamingAssetsPath, "Localization", "pt-BR", "Translations.csv"), "\n\nAfterBlankLine,Depois\n");
            // A new LocalizationManager reads the files again after the append.
            var reloaded = new GameObject("Reloaded").AddComponent<LocalizationManager>();
            reloaded.Initialize();
            Assert.Equal("Depois", reloaded.GetTranslation("AfterBlankLine"));

            // SetLanguage changes the visible texts once a frame has run.
            localization.SetLanguage("en-US");
            FrameLoop.Frame();
            Assert.Equal("Stage #1", scene.Text("StageText"));
            Assert.Equal("Play", scene.Text("PlayButton/Label"));
            Assert.Equal("Store", scene.Text("StoreButton/Label"));
        }
    }

    [Fact]
    public void SoundTogglesAreSavedAndTheNextStartShowsAndAppliesThem()
    {
        var first = new GameScene();
        var audio = Object.FindObjectsOfType<AudioManager>(false).Single();
        // On a fresh save both multipliers are 1.
        Assert.Equal((1f, 1f), (audio.musicVolumeMultiplier, audio.SFXVolumeMultiplier));

        // A second fade replaces the first; a crossfade cut short by a plain change leaves the old player silent.
        var channel = audio.CreateNewChannel(new AudioClip("Loop", 5f), false);
        // The channel starts fading to 0.2 over 1 s. At 0.3 s, a fade to 1 over 0.3 s replaces it,
        // so baseVolume ends at 1.
        channel.FadeVolume(0.2f, 1f);
        audio.ChangeMusic(new AudioClip("Next", 5f), 1f, 1f);
        FrameLoop.RunFor(0.3f);
        channel.FadeVolume(1f, 0.3f);
        // This plain ChangeMusic comes 0.3 s into the 1 s crossfade started above, and the
        // crossfade source is left at volume 0.
        audio.ChangeMusic(new AudioClip("Last", 5f));
        FrameLoop.RunFor(1f);
        Assert.Equal(1f, channel.baseVolume);
        Assert.Equal(0f, Object.FindObjectsOfType<AudioSource>(true).Single(s => s.name == "Crossfade music").volume);
        first.Do("click MusicToggle");
        first.Do("click SfxToggle");
        // One click on each toggle takes its multiplier from 1 to 0.
        Assert.Equal((0f, 0f), (audio.musicVolumeMultiplier, audio.SFXVolumeMultiplier));
        first.Close(true);

        using (var scene = new GameScene(first.folder))
        {
            audio = Object.FindObjectsOfType<AudioManager>(false).Single();
            Assert.Equal((0f, 0f), (audio.musicVolumeMultiplier, audio.SFXVolumeMultiplier));
            var toggles = Object.FindObjectsOfType<UnityEngine.UI.Toggle>(false);
            Assert.False(toggles.Single(t => t.name == "MusicToggle").isOn);
            Assert.False(toggles.Single(t => t.name == "SfxToggle").isOn);
            scene.Do("click SfxToggle");
            // Clicking SFX on again gives 0.5, not the starting 1.
            Assert.Equal(0.5f, audio.SFXVolumeMultiplier);
        }
    }
}
