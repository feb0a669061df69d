// Stand-in for the game's PlayerStatType (assembly_valheim): only what OblaLin uses.
public enum PlayerStatType
{
}
