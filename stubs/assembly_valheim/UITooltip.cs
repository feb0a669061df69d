// Stand-in for the game's UITooltip (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public string m_topic;
    public string m_text;
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor, Vector2 anchorOffset)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
    }
}
