// Stand-in for the game's SaveDataType (assembly_valheim): only what OblaLin uses.
public enum SaveDataType
{
    World,
    Character,
}
