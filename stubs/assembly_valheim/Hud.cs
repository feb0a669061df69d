// Stand-in for the game's Hud (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private static Color s_colorRedish = new Color(1f, 0.5f, 0.5f, 1f);

    public CanvasGroup m_loadingScreen;
    public TMP_Text m_pieceDescription;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();

    private void Awake()
    {
        instance = this;
    }

    // LoadingUploads needs UpdateBlackScreen every frame.
    private void Update()
    {
        UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
    }

    /// <summary>
    /// In this stub the black-screen update does nothing, though Update still calls it every frame;
    /// in the game it fades the loading screen in and out around teleports and respawns.
    /// </summary>
    private void UpdateBlackScreen(Player player, float dt)
    {
    }

    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
    }

    private void UpdateFood(Player player)
    {
    }
}
