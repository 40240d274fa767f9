// Stand-in for the Unity Ads SDK (UnityEngine.Advertisements): no ad is ever ready unless a test's own call makes
// one ready; a shown ad then reports that it finished.
using System;

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public class ShowOptions
    {
        public Action<ShowResult> resultCallback;
    }

    public static class Advertisement
    {
        static bool ready;

        public static void MakeReadyForTest() => ready = true;
        internal static void Reset() => ready = false;

        public static bool IsReady(string placementId) => ready;

        public static void Show(string placementId, ShowOptions options)
        {
            Stubs.Recorder.Record("ad " + placementId + (ready ? " shown" : " failed"));
            options.resultCallback?.Invoke(ready ? ShowResult.Finished : ShowResult.Failed);
        }
    }
}
