// Stand-in for the game's Achievements (assembly_valheim): only what OblaLin uses.
public static class Achievements
{
    public static int GetCurrentAchievementDifficultyIndex()
    {
        return 0;
    }
}
