/*
 * Serialized name, description and price are exposed through virtual getters so subclasses can
 * alter them, as ScriptUpgradeDataObject does with its name. Unity does not serialize
 * auto-properties, so stageIndex and upgradeIndex hold only values assigned at runtime. Unlock
 * does nothing here.
 */
using System;
using UnityEngine;

/// <summary>
/// Base for purchasable upgrades. Every subclass calls base.Unlock before applying its effect.
/// </summary>
public abstract class UpgradeDataObjectBase : ScriptableObject
{
    [SerializeField] protected string _displayName;
    [SerializeField] protected string _description;
    [SerializeField] protected uint _price;
    public bool localizedName;
    public bool localizedDescription;
    public TutorialsDatabase.Tutorial[] tutorialsOnUnlock;

    public virtual string displayName
    {
        get
        {
            return _displayName;
        }
    }

    public virtual string description
    {
        get
        {
            return _description;
        }
    }

    public virtual uint price
    {
        get
        {
            return _price;
        }
    }

    public int stageIndex { get; set; }
    public int upgradeIndex { get; set; }

    [Serializable]
    public class PartialTutorialData
    {
        public Sprite sprite;
        [TextArea]
        public string descriptionKey;
    }

    public virtual void Unlock(GridIdleGame game)
    {

    }
}
