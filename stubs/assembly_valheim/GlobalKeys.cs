// Stand-in for the game's GlobalKeys (assembly_valheim): only what OblaLin uses.
public enum GlobalKeys
{
}
