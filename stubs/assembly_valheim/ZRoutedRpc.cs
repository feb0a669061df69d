// Stand-in for the game's ZRoutedRpc (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    // Only a call to this peer (or to everybody) arrives, since no network runs here.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZDOMan.GetSessionID() || targetPeerID == 0L)
        {
            HandleRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);
        }
    }

    public void HandleRoutedRPC(long sender, string methodName, object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> f))
        {
            f(sender, parameters);
        }
    }
}
