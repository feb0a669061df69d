// Stand-in for the game's StationExtension (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();
    public GameObject m_connectionPrefab;

    private void Awake()
    {
        m_allExtensions.Add(this);
    }

    private void OnDestroy()
    {
        m_allExtensions.Remove(this);
    }

    public bool OtherExtensionInRange(float radius)
    {
        // Always false; the game checks for nearby matching extensions.
        return false;
    }

    public void StartConnectionEffect(Vector3 targetPos, float duration)
    {
    }
}
