namespace FENSAVEX.Public
{
    /// <summary>
    /// The clusters a record's data occupies.
    /// </summary>
    public class FileClusters
    {
    }
}
