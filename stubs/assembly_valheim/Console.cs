// Stand-in for the game's Console (assembly_valheim): only what OblaLin uses.
public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }
}
