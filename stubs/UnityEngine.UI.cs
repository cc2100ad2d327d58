// Stand-in for the engine's legacy UI (UnityEngine.UI), which can't be had here: a Text label
// drawn into a VertexHelper in its font and measured from its text, and the input field.
using System.Runtime.CompilerServices;

namespace UnityEngine.UI
{
    public class FontData
    {
        public Font font;
    }

    /// <summary>Keeps what was drawn into it and in which font.</summary>
    public class VertexHelper
    {
        public string text;
        public Font font;
    }

    public class Text : MonoBehaviour
    {
        private string m_Text = "";
        private FontData m_FontData = new FontData();

        public string text
        {
            get { return m_Text; }
            set { m_Text = value; }
        }

        public Font font
        {
            get { return m_FontData.font; }
            set { m_FontData.font = value; }
        }

        public float preferredWidth
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Text.Length * 10f; }
        }

        public float preferredHeight
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Text.Split('\n').Length * 20f; }
        }

        /// <summary>Draws the label, as the engine does when its graphic is rebuilt.</summary>
        public VertexHelper Rebuild()
        {
            var vertices = new VertexHelper();
            OnPopulateMesh(vertices);
            return vertices;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.text = m_Text;
            toFill.font = font;
        }
    }

    public class InputField : MonoBehaviour
    {
        public Text textComponent;
    }
}
