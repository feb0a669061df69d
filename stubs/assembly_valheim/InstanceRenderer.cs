// Stand-in for the game's InstanceRenderer (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public bool m_useLod;
    public float m_lodCount;
    public int m_instanceCount;
    public bool m_firstFrame = true;
    // GrassInstancePool transpiler: the constructor holds exactly one newarr Matrix4x4.
    public Matrix4x4[] m_instances = new Matrix4x4[1024];

    private void OnEnable()
    {
    }

    public void CustomUpdate()
    {
    }
}
