// Stand-in for TextMeshPro (TMPro): one line per '\n', each as high as the font size.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Component
    {
        public string text;
        public float fontSize = 36.0f;

        public TMP_TextInfo GetTextInfo(string text)
        {
            // Real TextMeshPro also wraps lines to the text's width, so its line count can be
            // higher.
            string[] lines = text.Split('\n');
            TMP_TextInfo textInfo = new TMP_TextInfo();
            textInfo.lineCount = lines.Length;
            textInfo.lineInfo = new TMP_LineInfo[lines.Length];
            for (int i = 0; i < lines.Length; i += 1)
            {
                textInfo.lineInfo[i].lineHeight = fontSize;
            }
            return textInfo;
        }
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo;
    }

    public struct TMP_LineInfo
    {
        public float lineHeight;
    }
}
