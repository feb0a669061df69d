// Stand-in for the game's DUtils (assembly_valheim): only what OblaLin uses.
public static class DUtils
{
    public static float SmoothStep(float from, float to, float t)
    {
        t = t < 0f ? 0f : t > 1f ? 1f : t;
        t = t * t * (3f - 2f * t);
        return from + (to - from) * t;
    }
}
