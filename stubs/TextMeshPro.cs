// Stand-in for TextMesh Pro (TMPro) and Super Text Mesh: text components that hold their text and
// colour; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public string text = "";
    }
}

public class SuperTextMesh : MonoBehaviour
{
    public string text = "";
    public Color color = Color.white;
    public Font font;
    public bool insertHyphens;

    public void Rebuild()
    {
    }
}
