// Stand-in for the game's EnvSetup (assembly_valheim): only what OblaLin uses.
public class EnvSetup
{
    public string m_name = "";
}
