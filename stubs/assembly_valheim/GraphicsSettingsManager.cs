// Stand-in for the game's GraphicsSettingsManager (assembly_valheim): only what OblaLin uses.
using System;

public static class GraphicsSettingsManager
{
    public static event Action GraphicsSettingsChanged;
}
