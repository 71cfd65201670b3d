namespace BelvaVan
{
    /// <summary>
    /// A stored row with an integer key; BaseDatabase reads and writes rows through it.
    /// </summary>
    public interface IHasId
    {
        int Id { get; set; }
    }
}
