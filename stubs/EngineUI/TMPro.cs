// Stand-in for TextMesh Pro (TMPro): TMP_Text with TextMeshProUGUI and TextMeshPro, TMP_FontAsset,
// TMP_Dropdown, TextAlignmentOptions and the text info ForceMeshUpdate builds: one quad per visible character,
// laid out in lines (fixed advance of 0.55 em plus the character spacing, lines of 1.2 em, word wrap to the rect's
// width, aligned in the rect), with the vertex positions and colours the code may then move and recolour.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
    }

    [Flags]
    public enum TMP_VertexDataUpdateFlags
    {
        None = 0,
        Vertices = 1,
        Colors32 = 16,
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int vertexIndex;
        public int materialReferenceIndex;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[] { new TMP_MeshInfo { vertices = new Vector3[0], colors32 = new Color32[0] } };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public float characterSpacing { get; set; }
        public TMP_FontAsset font { get; set; }
        Material sharedMat;

        /// <summary>The material set for this text, else its font's.</summary>
        public Material fontSharedMaterial
        {
            get { return sharedMat != null ? sharedMat : font != null ? font.material : null; }
            set { sharedMat = value; }
        }
        public int maxVisibleCharacters { get; set; } = 99999;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>The width of the box lines wrap in (the rect's, else none).</summary>
        protected virtual float BoxWidth() { var rt = rectTransform; return rt != null ? rt.rect.width : 0f; }
        protected virtual float BoxHeight() { var rt = rectTransform; return rt != null ? rt.rect.height : 0f; }

        /// <summary>Lays the text out again: the character info and each visible character's quad.</summary>
        public void ForceMeshUpdate()
        {
            string s = text ?? "";
            float em = fontSize, advance = em * 0.55f + characterSpacing * em * 0.01f, lineH = em * 1.2f;
            float width = BoxWidth();
            // Break into lines: at newlines, and at spaces when a word would run past the width.
            var lineOf = new int[s.Length];
            var xOf = new float[s.Length];
            var lineWidths = new List<float>();
            int line = 0;
            float x = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\n') { lineWidths.Add(x); line++; x = 0; lineOf[i] = line; xOf[i] = 0; continue; }
                if (enableWordWrapping && width > 0 && x > 0 && (i == 0 || s[i - 1] == ' ') && c != ' ')
                {
                    int end = i;
                    while (end < s.Length && s[end] != ' ' && s[end] != '\n') end++;
                    if (x + (end - i) * advance > width) { lineWidths.Add(x - advance); line++; x = 0; }
                }
                lineOf[i] = line;
                xOf[i] = x;
                x += advance;
            }
            lineWidths.Add(x);

            int h = (int)alignment & 0xFF, v = (int)alignment >> 8;
            float totalH = lineWidths.Count * lineH, boxH = BoxHeight();
            float top = v == 1 ? boxH * 0.5f : v == 2 ? totalH * 0.5f : -boxH * 0.5f + totalH;

            var info = new TMP_CharacterInfo[s.Length];
            var verts = new List<Vector3>();
            var cols = new List<Color32>();
            Color32 col = new Color32((byte)(color.r * 255), (byte)(color.g * 255), (byte)(color.b * 255), (byte)(color.a * 255));
            int shown = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool visible = !char.IsWhiteSpace(c) && shown < maxVisibleCharacters;
                if (!char.IsWhiteSpace(c)) shown++;
                info[i] = new TMP_CharacterInfo { isVisible = visible, vertexIndex = verts.Count };
                if (!visible) continue;
                float lw = lineWidths[lineOf[i]];
                float left = h == 1 ? -width * 0.5f : h == 2 ? -lw * 0.5f : width * 0.5f - lw;
                float x0 = left + xOf[i], y1 = top - lineOf[i] * lineH, y0 = y1 - em;
                verts.Add(new Vector3(x0, y0, 0)); verts.Add(new Vector3(x0, y1, 0));
                verts.Add(new Vector3(x0 + advance, y1, 0)); verts.Add(new Vector3(x0 + advance, y0, 0));
                for (int k = 0; k < 4; k++) cols.Add(col);
            }
            textInfo.characterCount = s.Length;
            textInfo.characterInfo = info;
            textInfo.meshInfo = new[] { new TMP_MeshInfo { vertices = verts.ToArray(), colors32 = cols.ToArray() } };
        }

        /// <summary>Hands the edited vertices and colours to the mesh (nothing is drawn).</summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
        }

        public List<OptionData> options { get; set; } = new List<OptionData>();
    }
}
