// Stand-in for the game's Minimap (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Large = 2
    }

    public enum PinType
    {
        Icon0,
        Player = 10
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
        public RectTransform m_uiElement;
    }

    public static Minimap instance;

    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public bool[] m_explored;
    public bool[] m_exploredOthers;
    public List<PinData> m_pins = new List<PinData>();
    public List<PinData> m_playerPins = new List<PinData>();
    public MapMode m_mode;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinRootSmall;
    public Texture2D m_forestMaskTexture;
    public Texture2D m_mapTexture;
    public Texture2D m_heightTexture;
    public string m_saveDirectory;
    public string m_cachedMinimapMaskTexturePath;
    public string m_cachedMinimapBiomeTexturePath;
    public string m_cachedMinimapHeightTexturePath;
    public string m_cachedMinimapMetaPath;

    private void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        m_explored = new bool[m_textureSize * m_textureSize];
        m_exploredOthers = new bool[m_textureSize * m_textureSize];
    }

    private void Update()
    {
        UpdatePins();
    }

    /// <summary>
    /// Empty in this stub, though Update calls it every frame; the game creates, moves and removes
    /// the pin icons on the map here.
    /// </summary>
    public void UpdatePins()
    {
    }

    private void GenerateWorldMap()
    {
    }

    /// <summary>
    /// Always false in this stub, so no cached map data is ever read; the game loads the cached
    /// textures saved for the world seed and reports whether that worked.
    /// </summary>
    private bool TryLoadMinimapTextureData(int worldSeed)
    {
        return false;
    }

    private void SaveMapTextureDataToDisk(Color32[] forestMaskTextureData, Color32[] mapTextureData, float[] heightData)
    {
    }

    /// <summary>
    /// A fixed white for every biome here, while the game gives each biome its own map color.
    /// </summary>
    private Color GetPixelColor(Heightmap.Biome biome)
    {
        return Color.white;
    }

    // The forest mask of a point: a plain noise of its place (the game's own noise is not rebuilt).
    private Color GetMaskColor(float wx, float wy, float height, Heightmap.Biome biome)
    {
        return new Color(Mathf.Abs(Mathf.Sin(wx * 0.013f + wy * 0.029f)), 0f, 0f, 0f);
    }

    public static void DeleteMapTextureData(string worldName)
    {
    }
}
