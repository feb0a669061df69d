// Stand-in for the game's Valheim.SettingsGui.GraphicsSettings (assembly_valheim): only what OblaLin uses.
using UnityEngine;

namespace Valheim.SettingsGui
{
    // Subscribes UpdateUI on open; only a normal close (Settings.OnBack) takes it off (SettingsWindowUnsubscribe).
    public class GraphicsSettings : MonoBehaviour, ISettingsTab
    {
        private void Awake()
        {
            GraphicsSettingsManager.GraphicsSettingsChanged += UpdateUI;
        }

        public void OnClose()
        {
            GraphicsSettingsManager.GraphicsSettingsChanged -= UpdateUI;
        }

        private void UpdateUI()
        {
        }
    }
}
