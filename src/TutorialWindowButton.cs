/*
 * Labels a button and forwards its clicks to a given action; each Initialize call adds another
 * listener.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TutorialWindowButton : MonoBehaviour
{
    [SerializeField]
    private Button _button;
    
    [SerializeField]
    private TextMeshProUGUI _buttonText;

    public void Initialize(string text, Action onClick)
    {
        _buttonText.text = text;
        _button.onClick.AddListener(onClick.Invoke);
    }
}
