/*
 * Keeps a SuperTextMesh on the same object showing the current translation of key, applying it
 * once the injected LocalizationManager is available and again on every late refresh while
 * enabled.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

using Zenject;

public class LocalizeText : MonoBehaviour
{
	public string key;
	
	private SuperTextMesh _superTextMeshText;
	
	[Inject]
	private LocalizationManager _localizationService;

	public UnityEvent onTextChanged;
	
	void Awake()
	{
		_superTextMeshText = GetComponent<SuperTextMesh>();
	}

	private void OnEnable()
	{
		StartCoroutine(DelayedEnable());
		
	}

	IEnumerator DelayedEnable()
	{
		// wait for the localization service to inject
		while (_localizationService == null)
		{
			yield return null;
		}
		
		if (_localizationService.isInitialized)
		{
			ApplyTranslation();
		}
		
		// Removed again in OnDisable, so each enable adds the listener only once.
		_localizationService.onLocalizationRefreshLate.AddListener(ApplyTranslation);
	}

	private void OnDisable()
	{
		_localizationService?.onLocalizationRefreshLate.RemoveListener(ApplyTranslation);
	}

	public void ApplyTranslation()
	{
		_superTextMeshText.text = _localizationService.GetTranslation(key).Trim();
		_superTextMeshText.Rebuild();
		onTextChanged.Invoke();
	}
}
