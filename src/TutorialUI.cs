/*
 * Shows the list of visible tutorials and a details pane for the chosen one. RebuildUI discards
 * the current buttons and creates one per entry of the database's visible list, each wired to
 * OpenTutorial; OpenTutorialById resolves an id through the same database. Opening a tutorial
 * fades in the outer window if hidden and the details window, then fills title, image and
 * description.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class TutorialUI : MonoBehaviour
{
    [SerializeField]
    private TutorialWindowButton _tutorialButtonPrefab;
    
    [SerializeField]
    private RectTransform _buttonsList;
    
    [SerializeField]
    private UIFadeable _detailsWindowUIFadeable;
    
    [SerializeField]
    private SuperTextMesh _tutorialTitle;
    
    [SerializeField]
    private Image _tutorialImage;
    
    [SerializeField]
    private SuperTextMesh _tutorialDescription;

    [SerializeField]
    private UIFadeable _uiFadeable;
    
    [Inject]
    private TutorialsDatabase _tutorialsDatabase;
    
    [Inject]
    private LocalizationManager _localizationManager;
    
    private List<TutorialWindowButton> _tutorialButtons = new List<TutorialWindowButton>();

    private void Awake()
    {
        _tutorialImage.type = Image.Type.Simple;
    }

    public void Show()
    {
        // Guarded so an already visible window does not restart its fade or raise onShow again.
        if (!_uiFadeable.isVisible)
        {
            _uiFadeable.Show();
        }
    }
    
    public void RebuildUI()
    {
        Clear();
        for (int i = 0; i < _tutorialsDatabase.visibleTutorials.Count; i++)
        {
            // Declared inside the loop body, so each button's closure captures its own tutorial
            // rather than the last one.
            var tutorial = _tutorialsDatabase.visibleTutorials[i];
            var instantiatedButton = Instantiate(_tutorialButtonPrefab, _buttonsList);
            instantiatedButton.Initialize(tutorial.titleKey, () => { OpenTutorial(tutorial); });
            _tutorialButtons.Add(instantiatedButton);
        }
    }

    public void Clear()
    {
        foreach (TutorialWindowButton button in _tutorialButtons)
        {
            // Destroy takes effect at the end of the frame; the list is emptied right away so it
            // no longer refers to those buttons.
            Destroy(button.gameObject);
        }
        
        _tutorialButtons.Clear(); 
    }

    public void OpenTutorialById(string tutorialId)
    {
        OpenTutorial(_tutorialsDatabase.GetVisibleTutorialByID(tutorialId));
    }

    public void OpenTutorial(TutorialsDatabase.Tutorial tutorial)
    {
        if (tutorial == null)
        {
            Debug.LogError("No tutorial to show");
            return;
        }

        Show();
        _detailsWindowUIFadeable.Show();
        _tutorialTitle.text = tutorial.titleKey;
        
        if (tutorial.sprite != null)
        {
            _tutorialImage.gameObject.SetActive(true);
            _tutorialImage.sprite = tutorial.sprite;
            
            // Keeps the texture's aspect: a 512x256 texture gives ratio 0.5, so a 400-unit-wide
            // image asks for height 200.
            float ratio = tutorial.sprite.texture.height / (float)tutorial.sprite.texture.width;
            _tutorialImage.GetComponent<LayoutElement>().preferredHeight = _tutorialImage.GetComponent<RectTransform>().sizeDelta.x * ratio;
        }
        else
        {
            _tutorialImage.gameObject.SetActive(false);
        }
        
        _tutorialDescription.text = _localizationManager.GetTranslation(tutorial.descriptionKey);
    }
}
