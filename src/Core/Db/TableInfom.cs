namespace FENSAVEX.Core.Db
{
    /// <summary>
    /// One scanned file or folder, as it goes into the database.
    /// </summary>
    public class TableInfom
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string ParentParth { get; set; }
        public long Size { get; set; }
        public long ParentId { get; set; }
        public int Level { get; set; }
        public int IsFile { get; set; }
        public string Type { get; set; }
        public string CreateTime { get; set; }
        public string ModifyTime { get; set; }
        public bool IsSparsePoint { get; set; }
        public bool IsFailToGetSize { get; set; }
    }
}
