// Stand-in for the game's BinarySearchDictionary (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : SortedDictionary<TKey, TValue>
{
    public BinarySearchDictionary()
    {
    }

    public BinarySearchDictionary(IDictionary<TKey, TValue> other) : base(other)
    {
    }

    public object Clone()
    {
        return new BinarySearchDictionary<TKey, TValue>(this);
    }
}
