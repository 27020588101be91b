/*
 * Keeps one text buffer per script console and shows the selected buffer in a scrolling
 * TextMeshPro view. Consoles are created with AddNewConsole and addressed by index. Messages and
 * errors are appended to a buffer capped at _maximumNumberOfLines by dropping its oldest line. The
 * view refreshes only when the written console is the one displayed, and after each print the
 * layout is rebuilt and scrolled to the bottom.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PlayerScriptConsole : MonoBehaviour
{
    private enum MessageColor
    {
        regular,
        error,
    }
    
    [Header("Components")] 
    [SerializeField] private Canvas _canvas;
    [SerializeField] private ScrollRect _scrollRect;
    [SerializeField] private TextMeshProUGUI _consoleText;

    [Header("Settings")] 
    [SerializeField] private int _maximumNumberOfLines = 40;
    
    private int _currentConsoleIndex;
    public int currentConsoleIndex
    {
        get { return _currentConsoleIndex; }
        // Setting the index immediately shows that console, so it must already exist in _consoles.
        set { _currentConsoleIndex = value; DisplayConsoleText(_currentConsoleIndex);}
    }

    /// <summary>
    /// PrintMessage indexes this list directly, so printing to an index with no console added
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private List<Console> _consoles = new List<Console>();
    
    private class Console
    {
        public string text;
        public float currentScrollValue;
        public int numberOfLines;
    }

    #region Action listeners

    /// <summary>
    /// Empties every buffer and resets its line count, then redraws the displayed console when at
    /// least one exists.
    /// </summary>
    public void ClearConsole()
    {
        foreach (var console in _consoles)
        {
            console.text = "";
            console.numberOfLines = 0;
        }

        if (_consoles.Count > 0)
        {
            DisplayConsoleText(currentConsoleIndex);
        }
    }
    
    public void AddNewConsole()
    {
        _consoles.Add(new Console());
    }

    public void OnConsoleMessage(string message, int scriptIndex)
    {
        PrintMessage(message, scriptIndex, MessageColor.regular);
    }

    public void OnConsoleError(string message, int scriptIndex)
    {
        // The leading newline puts a blank line before each error in a non-empty buffer.
        PrintMessage("\n" + message, scriptIndex, MessageColor.error);
    }

    #endregion

    #region Internal
    
    private void PrintMessage(string message, int consoleIndex, MessageColor messageColor)
    {
        if (messageColor == MessageColor.error)
        {
            // A TextMeshPro rich-text tag that shows the whole message, including its leading
            // newline, in red.
            message = "<color=#ff0000>" + message + "</color>";
        }

        if (_consoles[consoleIndex].text == "")
        {
            _consoles[consoleIndex].text = message;
        }
        else
        {
            _consoles[consoleIndex].text += "\n" + message;
        }

        // Counts one line per message. Once the cap is reached, each new message drops the text up
        // to the first newline, so with a cap of 40 the 41st message keeps the count at 40.
        if (_consoles[consoleIndex].numberOfLines < _maximumNumberOfLines)
        {
            _consoles[consoleIndex].numberOfLines++;
        }
        else
        {
            _consoles[consoleIndex].text = _consoles[consoleIndex].text.Substring(
                _consoles[consoleIndex].text.IndexOf("\n") + 1);

            if (currentConsoleIndex == consoleIndex)
            {
                DisplayConsoleText(consoleIndex);
            }
        }

        if (currentConsoleIndex == consoleIndex)
        {
            DisplayConsoleText(consoleIndex);
        }

        // Scrolls the view to the bottom so the newest output is visible.
        SetScrollPos(_canvas.transform, 0f);
    }
    
    public void DisplayConsoleText(int index)
    {
        _consoleText.text = _consoles[index].text;
    }

    #endregion
    
    #region Scrollbar considerations

    /// <summary>
    /// The canvas update and layout recalculation run before the position is set, so the content
    /// size already includes the new text; a normalized position of 0 is the bottom.
    /// </summary>
    public void SetScrollPos(Transform xform, float scrollPos)
    {
        Canvas.ForceUpdateCanvases();
        UpdateLayout_Internal(xform);
        _scrollRect.verticalNormalizedPosition = scrollPos;
        LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollRect.GetComponent<RectTransform>());
    }

    /// <summary>
    /// Walks depth-first and handles children before their parent, so a parent's layout groups and
    /// size fitters see their children's updated sizes.
    /// </summary>
    private static void UpdateLayout_Internal(Transform xform)
    {
        // Both checks treat a destroyed Unity object as null, which ends the recursion.
        if (xform == null || xform.Equals(null))
        {
            return;
        }

        for (int i = 0; i < xform.childCount; ++i)
        {
            UpdateLayout_Internal(xform.GetChild(i));
        }

        foreach (var layoutGroup in xform.GetComponents<LayoutGroup>())
        {
            layoutGroup.CalculateLayoutInputVertical();
            layoutGroup.CalculateLayoutInputHorizontal();
        }

        foreach (var sizeFitter in xform.GetComponents<ContentSizeFitter>())
        {
            sizeFitter.SetLayoutVertical();
            sizeFitter.SetLayoutHorizontal();
        }
    }

    #endregion
}
