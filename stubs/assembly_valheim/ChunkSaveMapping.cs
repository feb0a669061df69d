// Stand-in for the game's ChunkSaveMapping (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;

public class ChunkSaveMapping
{
    public Dictionary<ZoneSystem.ChunkIndex, string> Chunks = new Dictionary<ZoneSystem.ChunkIndex, string>();

    public string GetChunkFilename(ZoneSystem.ChunkIndex chunk)
    {
        Chunks.TryGetValue(chunk, out string name);
        return name;
    }
}
