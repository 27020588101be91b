/*
 * Saves currentGameData as JSON encrypted with SimpleAESEncryptor under persistentDataPath, and
 * loads it back along with a stage layout. Load starts a coroutine that waits for the end of the
 * frame. It then decrypts the save file, or builds a fresh save when there is none or
 * ignoreSaveFile is set, and picks the stage index, which can be overridden in the editor. It
 * reads stages/<index>.txt from streamingAssetsPath when that file exists, and hands the save, the
 * stage data and a new-file flag to the callback.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

public class SaveManager : MonoBehaviour
{
    #region Debugging

    public bool ignoreSaveFile;
    public GridIdleGame gridIdleGame;

    public bool forceStage;
    public int forceStageIndex;

    #endregion

    private string _savePath
    {
        get { return Application.persistentDataPath + "/free.me"; }
    }

    private SimpleAESEncryptor _encryptor = new SimpleAESEncryptor();

    [ContextMenu("Save game")]
    public void Save()
    {
        // File.Create replaces any existing save rather than appending to it.
        var fileStream = File.Create(_savePath);

        var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(gridIdleGame.currentGameData);

        var encryptedBytes = _encryptor.Encrypt(jsonString);
        fileStream.Write(encryptedBytes, 0, encryptedBytes.Length);

        fileStream.Flush();
        fileStream.Close();
    }

    public void Load(Action<IdleGameSave, GridIdleGame.StageData, bool> onLoadComplete)
    {
        StartCoroutine(_Load(onLoadComplete));
    }

    IEnumerator _Load(Action<IdleGameSave, GridIdleGame.StageData, bool> onLoadComplete)
    {
        yield return new WaitForEndOfFrame();

        IdleGameSave save;
        bool isNewFile = false;

        if (!ignoreSaveFile && File.Exists(_savePath))
        {
            var bytes = File.ReadAllBytes(_savePath);
            // The file holds raw encrypted bytes, which are decrypted back to the JSON string
            // written by Save.
            save = Newtonsoft.Json.JsonConvert.DeserializeObject<IdleGameSave>(_encryptor.Decrypt(bytes));
        }
        else
        {
            isNewFile = true;
            save = CreateNewSave();
        }

        var stageIndex = save.progressData.stageIndex;
        // The forced stage applies only inside the editor and only to the stage loaded here; the
        // save's own stageIndex is left unchanged.
        if (Application.isEditor && forceStage)
        {
            stageIndex = forceStageIndex;
        }

        GridIdleGame.StageData stageData = null;
        // For example, stage index 3 reads <streamingAssets>/stages/3.txt.
        var dataPath = Path.Combine(Application.streamingAssetsPath, "stages", stageIndex + ".txt");
        if (File.Exists(dataPath))
        {
            stageData = Newtonsoft.Json.JsonConvert.DeserializeObject<GridIdleGame.StageData>(
                File.ReadAllText(dataPath));
        }

        // stageData is null when no layout file exists for the chosen index, so the callback must
        // handle that case.
        onLoadComplete?.Invoke(save, stageData, isNewFile);
    }

    /// <summary>
    /// Adds one empty StageProgressionState per stage in progressionDataObject, so a game with 5
    /// stages gets 5 entries in stagesData.
    /// </summary>
    public IdleGameSave CreateNewSave()
    {
        var save = new IdleGameSave();

        save.progressData = new IdleGameSave.ProgressionState();

        for (int i = 0; i < gridIdleGame.progressionDataObject.stageData.Length; i++)
        {
            var stageProgressionState = new IdleGameSave.StageProgressionState();

            save.progressData.stagesData.Add(stageProgressionState);
        }

        return save;
    }

    #region Debugging functions

    [ContextMenu("Open save folder")]
    public void OpenSaveFileFolder()
    {
        Application.OpenURL(Application.persistentDataPath);
    }

    [ContextMenu("Delete save file")]
    public void DeleteSaveFile()
    {
        if (File.Exists(_savePath))
        {
            File.Delete(_savePath);
        }
    }

    #endregion
}
