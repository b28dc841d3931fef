/*
 * Stand-in for the dictation engine's interop assembly DgnDSLib, which these machines lack: only
 * the audio format constant that DNSSPServer checks.
 */
namespace DgnDSLib
{
    public static class DgnAudioInfo
    {
        public enum DgnAudioInfoBitsPerSample
        {
            _16 = 16,
        }
    }
}
