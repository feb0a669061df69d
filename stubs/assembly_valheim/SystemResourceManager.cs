// Stand-in for the game's SystemResourceManager (assembly_valheim): only what OblaLin uses.
public static class SystemResourceManager
{
    public static void PushIsInLoadingScreen()
    {
    }

    public static void PopIsInLoadingScreen()
    {
    }
}
