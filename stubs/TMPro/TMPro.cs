/*
 * Stand-in for TextMeshPro: a text component with its string and colour; nothing is drawn.
 */
using UnityEngine;

namespace TMPro
{
    public class TextMeshPro : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }
}
