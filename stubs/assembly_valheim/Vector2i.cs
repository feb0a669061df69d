// Stand-in for the game's Vector2i (assembly_valheim): only what OblaLin uses.
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
