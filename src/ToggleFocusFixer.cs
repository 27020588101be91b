using UnityEngine;
using UnityEngine.UI;

public class ToggleFocusFixer : MonoBehaviour
{
    [SerializeField] private Toggle _toggle;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
