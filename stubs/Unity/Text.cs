// Stand-in for the engine's TextMeshPro UI text (TMPro).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft, MidlineRight }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;

        // No font metrics: a line is 1.2 x fontSize high and a character half fontSize wide.
        public float preferredHeight
        {
            get
            {
                string plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
                float width = rectTransform.rect.width;
                int lines = plain.Split('\n').Sum(line => enableWordWrapping && width > 0f
                    ? Math.Max(1, (int)Math.Ceiling(line.Length * fontSize * 0.5f / width)) : 1);
                return lines * fontSize * 1.2f;
            }
        }
    }
}
