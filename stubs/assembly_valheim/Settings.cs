// Stand-in for the game's Settings window (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;
using Valheim.SettingsGui;

public class Settings : MonoBehaviour
{
    public static Settings instance;
    private List<ISettingsTab> SettingsTabs = new List<ISettingsTab>();

    private void Awake()
    {
        instance = this;
        SettingsTabs.Add(gameObject.AddComponent<GraphicsSettings>());
    }

    public void OnBack()
    {
        foreach (ISettingsTab tab in SettingsTabs)
        {
            (tab as GraphicsSettings)?.OnClose();
        }
        Destroy(gameObject);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
