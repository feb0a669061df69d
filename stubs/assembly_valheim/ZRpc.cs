// Stand-in for the game's ZRpc (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;

public class ZRpc
{
    public Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f)
    {
        m_functions[name] = f;
    }

    public void Invoke(string method, params object[] parameters)
    {
    }
}
