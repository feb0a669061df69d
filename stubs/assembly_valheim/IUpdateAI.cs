// Stand-in for the game's IUpdateAI (assembly_valheim): only what OblaLin uses.
public interface IUpdateAI
{
    bool UpdateAI(float dt);
}
