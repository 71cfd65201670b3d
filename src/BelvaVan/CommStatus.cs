namespace BelvaVan
{
    /// <summary>
    /// Result codes of CpNetService's connection checks; 0 is success.
    /// </summary>
    public static class CommStatus
    {
        public const int ok = 0;
    }
}
