// Stand-in for TextMeshPro's text component: the text and font size a label is given.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Component
    {
        public string text { get; set; } = "";

        public float fontSize { get; set; }
    }
}
