// Stand-in for the Jalrotra.Haptic phone plug-in: records the impact the phone would play.
namespace Jalrotra.Haptic
{
    public enum ImpactFeedback { Light, Heavy }

    public static class HapticManager
    {
        public static void Impact(ImpactFeedback feedback) => Stubs.Recorder.Record("haptic " + feedback);
    }
}
