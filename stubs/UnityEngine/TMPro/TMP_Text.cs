// Stand-in for TextMeshPro: the text and font size a label is given, input fields and dropdowns.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Component
    {
        public string text { get; set; } = "";

        public float fontSize { get; set; }
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.Component
    {
    }

    /// <summary>A dropdown's options, in order.</summary>
    public class TMP_Dropdown : UnityEngine.Component
    {
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        public System.Collections.Generic.List<OptionData> options { get; } = new();

        public void ClearOptions() => options.Clear();

        public void AddOptions(System.Collections.Generic.List<string> texts) => options.AddRange(texts.ConvertAll(t => new OptionData(t)));
    }
}
