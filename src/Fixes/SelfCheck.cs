/*
 * Decides which calls of a checked feature get verified, and tracks disagreements. Sample counts
 * every call and picks the first m_first calls plus every m_every-th call after them. Mismatch
 * either switches the feature off for the session or only logs. Reset clears the counts and the
 * off state.
 */
namespace OblaLin.Fixes;

internal sealed class SelfCheck
{
    internal readonly string Feature;
    internal readonly string Tag;
    private readonly int m_first;
    private readonly int m_every;
    private readonly bool m_offOnMismatch;
    private int m_calls;
    internal int Checked;
    internal int Mismatches;

    internal bool Off { get; private set; }

    internal SelfCheck(string feature, string tag, int first, int every, bool offOnMismatch)
    {
        Feature = feature;
        Tag = tag;
        m_first = first;
        m_every = every;
        m_offOnMismatch = offOnMismatch;
    }

    internal bool Sample(bool verifyOn)
    {
        // The call count stops at int.MaxValue instead of wrapping to a negative number.
        if (m_calls < int.MaxValue)
            m_calls++;
        if (!verifyOn || Off)
            return false;
        // With first 3 and every 100, calls 1–3, 100, 200 and so on are sampled; with every set to
        // 0, only the first calls are sampled. Calls made while verification is off still advance
        // the count.
        var sample = m_calls <= m_first || (m_every > 0 && m_calls % m_every == 0);
        if (sample)
            Checked++;
        return sample;
    }

    internal void Mismatch(string what)
    {
        Mismatches++;
        if (m_offOnMismatch)
        {
            Off = true;
            Plugin.Log.LogWarning("[OblaLin] [" + Tag + "] verify mismatch (" + what + "): " + Feature + " turned off for this session (cfg untouched). Please report.");
            return;
        }
        Plugin.Log.LogWarning("[" + Tag + "] verify: " + what + "; vanilla's answer used.");
    }

    internal void Reset()
    {
        Off = false;
        m_calls = 0;
        Checked = 0;
        Mismatches = 0;
    }

    internal string Census()
    {
        return string.Format("self test: {0} checked, {1} disagreed{2}", Checked, Mismatches, Off ? ", OFF this session" : "");
    }
}
