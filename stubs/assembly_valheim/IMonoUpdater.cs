// Stand-in for the game's IMonoUpdater (assembly_valheim): only what OblaLin uses.
public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime)
    {
    }

    void CustomUpdate(float deltaTime)
    {
    }

    void CustomLateUpdate(float deltaTime)
    {
    }
}
