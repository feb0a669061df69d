namespace OblaLin.Fixes
{
    internal static partial class PlayerLoopTiming
    {
        /// <summary>
        /// Tag type of the begin and end entries put into the PlayerLoop; Uninstall finds them by it.
        /// </summary>
        private sealed class FfLoopMarker
        {
        }
    }
}
