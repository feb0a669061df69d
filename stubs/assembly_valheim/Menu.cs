// Stand-in for the game's Menu (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_settingsInstance;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return false;
    }

    // Opens the settings window (its Settings component adds the graphics tab).
    public void OnSettings()
    {
        m_settingsInstance = new GameObject("Settings");
        m_settingsInstance.AddComponent<Settings>();
    }
}
