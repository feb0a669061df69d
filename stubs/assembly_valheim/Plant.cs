// Stand-in for the game's Plant (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy
    }

    public Status m_status;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    public GameObject Grow()
    {
        return null;
    }
}
