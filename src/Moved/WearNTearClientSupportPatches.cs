namespace OblaLin.Moved
{
    // Invulnerable support skip: a piece that cannot be damaged never needs the structural
    // support check, so WearNTearHub's UpdateSupport prefix ends the call when TrySkip says so.
    internal static class WearNTearClientSupportPatches
    {
        /// <summary>
        /// True when "Enable Invulnerable Support Skip" is on and the piece cannot be damaged.
        /// </summary>
        internal static bool TrySkip(WearNTear w)
        {
            var on = MovedFromFgn.ConfigEnableInvulnerableSupportSkip;
            return on != null && on.Value && w != null && w.m_invulnerable;
        }
    }
}
