// Stand-in for the game's Skills (assembly_valheim): only what OblaLin uses.
public class Skills
{
    public enum SkillType
    {
        None
    }

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
    }
}
