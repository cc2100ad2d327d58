// Stand-in for TextMeshPro (TMPro), part of the engine that can't be had here: a label that parses
// its text or char array when it is regenerated, its font asset and the input field.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Static,
        Dynamic
    }

    public class TMP_FontAsset : Object
    {
        private Font sourceFont;
        private readonly HashSet<char> atlas = new HashSet<char>();
        public List<TMP_FontAsset> fallbackFontAssetTable;
        public AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic;

        /// <summary>Gives null when the font's face can't be loaded.</summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (FontEngine.LoadFontFace(font, 90) != FontEngineError.Success)
                return null;
            return new TMP_FontAsset { sourceFont = font, name = font.name };
        }

        /// <summary>A new atlas is empty; a character is added only when asked to, to a dynamic atlas.</summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (!atlas.Contains(character) && tryAddCharacter && atlasPopulationMode == AtlasPopulationMode.Dynamic &&
                sourceFont && sourceFont.HasCharacter(character))
                atlas.Add(character);
            return atlas.Contains(character);
        }
    }

    public class TMP_Text : MonoBehaviour
    {
        private string m_text;
        private char[] m_charArray;
        private int m_charArray_Length;
        private int[] m_parsed = new int[0];
        public TMP_FontAsset font;
        public bool havePropertiesChanged;

        public string text
        {
            get { return m_text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                m_text = value;
                m_charArray = null;
                havePropertiesChanged = true;
            }
        }

        /// <summary>The whole array is the used length; the parse stops at a NUL.</summary>
        public void SetCharArray(char[] sourceText)
        {
            m_charArray = sourceText;
            m_charArray_Length = sourceText.Length;
            havePropertiesChanged = true;
        }

        public void ForceMeshUpdate()
        {
            if (!havePropertiesChanged)
                return;
            havePropertiesChanged = false;
            if (m_charArray != null)
                SetTextArrayToCharArray(m_charArray, ref m_parsed);
            else
                StringToCharArray(m_text ?? "", ref m_parsed);
        }

        public string GetParsedText()
        {
            var text = new char[m_parsed.Length];
            for (int i = 0; i < text.Length; ++i)
                text[i] = (char)m_parsed[i];
            return new string(text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StringToCharArray(string sourceText, ref int[] charBuffer)
        {
            charBuffer = new int[sourceText.Length];
            for (int i = 0; i < sourceText.Length; ++i)
                charBuffer[i] = sourceText[i];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetTextArrayToCharArray(char[] sourceText, ref int[] charBuffer)
        {
            int length = 0;
            while (length < m_charArray_Length && sourceText[length] != '\0')
                ++length;
            charBuffer = new int[length];
            for (int i = 0; i < length; ++i)
                charBuffer[i] = sourceText[i];
        }
    }

    public class TMP_InputField : MonoBehaviour
    {
        public TMP_Text textComponent;
    }
}
