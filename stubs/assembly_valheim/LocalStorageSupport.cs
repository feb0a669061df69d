// Stand-in for the game's LocalStorageSupport (assembly_valheim): only what OblaLin uses.
public enum LocalStorageSupport
{
    Supported,
}
