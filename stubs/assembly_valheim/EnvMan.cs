// Stand-in for the game's EnvMan (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public Light m_dirLight;
    public EnvSetup m_currentEnv = new EnvSetup();
    public bool m_skipTime;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        UpdateTimeSkip(Time.deltaTime);
    }

    public void UpdateTimeSkip(float dt)
    {
    }

    public bool IsTimeSkipping()
    {
        return m_skipTime;
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    /// <summary>
    /// Always false here; the game's IsWet reads the current environment.
    /// </summary>
    public static bool IsWet()
    {
        return false;
    }
}
