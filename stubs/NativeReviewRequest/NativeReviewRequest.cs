// Stand-in for the NativeReviewRequest phone plug-in: records the in-app review request.
public static class NativeReviewRequest
{
    public static void RequestReview() => Stubs.Recorder.Record("review request");
}
