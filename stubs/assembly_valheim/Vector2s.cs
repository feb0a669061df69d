// Stand-in for the game's Vector2s (assembly_valheim): only what OblaLin uses.
using System;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2s other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2s other && Equals(other);
    }

    public override int GetHashCode()
    {
        return x * 65536 + y;
    }

    public static bool operator ==(Vector2s a, Vector2s b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(Vector2s a, Vector2s b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}
