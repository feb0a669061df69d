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

    // The host plays both ends of a connection in one process: an invoked RPC reaches the handler registered on this connection.
    public void Invoke(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f))
        {
            object[] args = new object[parameters.Length + 1];
            args[0] = this;
            parameters.CopyTo(args, 1);
            f.DynamicInvoke(args);
        }
    }
}
