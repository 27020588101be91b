/*
 * Holds the tutorials the player can see, as a priority-sorted list plus a lookup keyed by
 * titleKey. Initialize derives visibility from saved progress by collecting the tutorials attached
 * to every activated upgrade; AddNewTutorial adds one later. Both sort the list and raise
 * onDatabaseChanged so listeners can refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class TutorialsDatabase : MonoBehaviour
{
    [Serializable]
    public class Tutorial
    {
        public string titleKey;
        public Sprite sprite;
        
        [TextArea]
        public string descriptionKey;
        
        public int priority = 1;
    }
    
    [SerializeField]
    private List<Tutorial> _tutorialsData;
    
    [NonSerialized]
    public List<Tutorial> visibleTutorials = new List<Tutorial>();

    private Dictionary<string, Tutorial> _visibleTutorialsDictionary = new Dictionary<string, Tutorial>();

    public UnityEvent onDatabaseChanged;

    public void Initialize(IdleGameSave idleGameSave, ProgressionData progressionDataObject)
    {
        // Stage and upgrade indices from the save index directly into the progression data, so
        // they must be in range there.
        for (int stageIndex = 0; stageIndex < idleGameSave.progressData.stagesData.Count; stageIndex++)
        {
            foreach (int purchaseableUpgradeIndex in idleGameSave.progressData.stagesData[stageIndex].activatedUpgradesIndices)
            {
                UpgradeDataObjectBase upgradeData = progressionDataObject.stageData[stageIndex].purchaseableUpgrades[purchaseableUpgradeIndex];

                if (upgradeData.tutorialsOnUnlock != null)
                {
                    foreach (Tutorial tutorial in upgradeData.tutorialsOnUnlock)
                    {
                        // titleKey doubles as the id, so a tutorial unlocked by several upgrades
                        // appears once; entries from an earlier call stay.
                        if (!_visibleTutorialsDictionary.ContainsKey(tutorial.titleKey))
                        {
                            visibleTutorials.Add(tutorial);	
                            _visibleTutorialsDictionary.Add(tutorial.titleKey, tutorial);
                        }
                    }
                }
            }
        }
        SortTutorials();
        onDatabaseChanged.Invoke();
    }

    public void AddNewTutorial(Tutorial tutorial)
    {
        // Unlike Initialize there is no duplicate check: a titleKey already present makes
        // Dictionary.Add throw.
        visibleTutorials.Add(tutorial);
        _visibleTutorialsDictionary.Add(tutorial.titleKey, tutorial);
        SortTutorials();
        onDatabaseChanged.Invoke();
    }
    
    private void SortTutorials()
    {
        // Lower priority sorts first; the relative order of equal priorities is unspecified.
        visibleTutorials.Sort((tutorial1, tutorial2) => tutorial1.priority.CompareTo(tutorial2.priority));
    }
    
    public Tutorial GetVisibleTutorialByID(string id)
    {
        // Returns null for an unknown id; OpenTutorial logs that case.
        if (_visibleTutorialsDictionary.ContainsKey(id))
        {
            return _visibleTutorialsDictionary[id];
        }

        return null;
    }
}
