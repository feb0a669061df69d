// Stand-in for the game's EffectArea (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    public enum Type
    {
        Heat
    }

    public Type m_type;
    public bool m_isHeatType;
    public List<Character> m_collidedWithCharacter = new List<Character>();
    public int m_collisions;

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }
}
