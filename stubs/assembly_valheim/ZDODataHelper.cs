// Stand-in for the game's ZDODataHelper (assembly_valheim): only what OblaLin uses.
using System;

public static class ZDODataHelper
{
    public static void ReadData<T>(bool read, ZPackage pkg, ZDOExtraData.Type type, ZDOID uid, Func<T> readFunc, Action<ZDOID, int, T> addFunc)
    {
        if (!read)
        {
            return;
        }
        int count = ZDO.ReadNumItems(pkg);
        ZDOExtraData.Reserve(uid, type, count);
        for (int i = 0; i < count; i++)
        {
            int hash = pkg.ReadInt();
            addFunc(uid, hash, readFunc());
        }
    }

    public static void ReadFromDisk<T>(bool read, ZPackage pkg, Version.World version, ZDOExtraData.Type type, ZDOID uid, Func<T> readFunc, Action<ZDOID, int, T> addFunc)
    {
        if (!read)
        {
            return;
        }
        int count = ZDO.ReadNumItems(pkg, version);
        ZDOExtraData.Reserve(uid, type, count);
        for (int i = 0; i < count; i++)
        {
            int hash = pkg.ReadInt();
            addFunc(uid, hash, readFunc());
        }
    }
}
