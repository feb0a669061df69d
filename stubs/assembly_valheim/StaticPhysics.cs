// Stand-in for the game's StaticPhysics (assembly_valheim): only what OblaLin uses.
public class StaticPhysics : SlowUpdate
{
    public bool m_checkSolids;
    public float m_fallCheckRadius;
    public bool m_falling;

    public bool IsFalling
    {
        get { return m_falling; }
    }

    public void CheckFall()
    {
    }
}
