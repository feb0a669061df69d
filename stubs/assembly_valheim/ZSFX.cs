// Stand-in for the game's ZSFX (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioSource m_audioSource;
    public float m_delay = -1f;
    public float m_fadeOutTimer = -1f;
    public bool m_disabledFromConcurrency;
    public float m_concurrencyVolumeModifier = 1f;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
    }

    // LoopingSoundRestart: a play-on-awake sound plays again when re-enabled.
    private void OnEnable()
    {
        if (m_playOnAwake)
        {
            Play();
        }
    }

    public void OnDisable()
    {
    }

    // LoopingSoundRestart: a looping sound registers itself with AudioMan when it plays.
    public void Play()
    {
        if (IsLooping() && AudioMan.instance != null)
        {
            AudioMan.instance.RegisterLoopingSound(this);
        }
    }

    public void Stop()
    {
    }

    public bool IsLooping()
    {
        return m_audioSource != null && m_audioSource.loop;
    }
}
