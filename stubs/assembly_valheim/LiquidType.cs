// Stand-in for the game's LiquidType (assembly_valheim): only what OblaLin uses.
public enum LiquidType
{
    Water,
    All = 10
}
