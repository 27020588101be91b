/*
 * Base for editor tools; subclasses override only the empty input hooks they need.
 */
using UnityEngine;

public abstract class StageBuilderTool : MonoBehaviour
{
    protected virtual void OnTileChanged() { }
    protected virtual void OnLeftClick() { }
    protected virtual void OnRightClick() { }
    protected virtual void OnScroll() { }
}
