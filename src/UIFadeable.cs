/*
 * Fades a CanvasGroup in or out with DOTween and tracks whether it counts as visible. Each fade is
 * tagged with this component as its id, so a new Show or Hide kills the running one first.
 * Visibility, interactivity and raycast blocking change at once, while the Complete events wait
 * for the fade to end.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(CanvasGroup))]
public class UIFadeable : MonoBehaviour
{
    [SerializeField]
    private CanvasGroup _canvasGroup;
        
    public UnityEvent onShow;
    public UnityEvent onShowComplete;
    public UnityEvent onHide;
    public UnityEvent onHideComplete;

    public bool isVisible { get; private set; }

    public CanvasGroup canvasGroup => _canvasGroup;


    private void Awake()
    {
        if (_canvasGroup == null)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }
    }

    [ContextMenu("Toggle UIFadeable")]
    public virtual void ToggleUI()
    {
        if (!isVisible)
        {
            Show();
        }
        else
        {
            Hide();
        }
    }

    public virtual void Show(float time = 0.3f)
    {
        // Killing without completing means an interrupted fade never raises its Complete event.
        DOTween.Kill(this, false);
        if (time > 0)
        {
            // SetUpdate(true) runs the tween on unscaled time, so it still plays while
            // Time.timeScale is zero.
            _canvasGroup.DOFade(1, time)
                .SetId(this)
                .SetUpdate(true)
                .OnComplete(() => { onShowComplete.Invoke(); });
        }
        else
        {
            // An instant show skips onShowComplete.
            _canvasGroup.alpha = 1;
        }

        _canvasGroup.interactable = true;
        _canvasGroup.blocksRaycasts = true;
        isVisible = true;
        onShow.Invoke();
    }

    public virtual void Hide(float time = 0.3f)
    {
        Hide(time, null);
    }

    public virtual void Hide(float time, Action onComplete)
    {
        DOTween.Kill(this, false);

        _canvasGroup.DOFade(0, time)
            .SetId(this)
            .SetUpdate(true)
            .OnComplete(() =>
            {
                onComplete?.Invoke();
                onHideComplete.Invoke();
            });

        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;
        isVisible = false;
        onHide.Invoke();
    }
}
