namespace BelvaVan
{
    /// <summary>
    /// Where a truck stands in loading. A downloaded truck that nobody has checked out is
    /// NotStarted, which is the state the detail page offers to check out as CanLoad.
    /// </summary>
    public enum TruckStates
    {
        Unknown,
        NotStarted,
        CanLoad = NotStarted,
        LoadingMe,
        LoadingOther,
        LoadingNone,
        CompleteNeedsUpload,
        CompleteLocked
    }
}
