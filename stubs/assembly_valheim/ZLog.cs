// Stand-in for the game's ZLog (assembly_valheim): only what OblaLin uses.
public static class ZLog
{
    public static void Log(object o)
    {
        System.Console.WriteLine(o);
    }

    public static void LogWarning(object o)
    {
        System.Console.WriteLine(o);
    }

    public static void LogError(object o)
    {
        System.Console.WriteLine(o);
    }
}
