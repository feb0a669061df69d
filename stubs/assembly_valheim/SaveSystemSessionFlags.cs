// Stand-in for the game's SaveSystemSessionFlags (assembly_valheim): only what OblaLin uses.
public enum SaveSystemSessionFlags
{
    None,
    CharacterSaveBlocked,
}
