namespace VisualCronWebClient.Data.Entity
{
    /// <summary>
    /// One column of one grid type as a user left it. Visibility holds the hide flag as the grid
    /// sends it.
    /// </summary>
    public class ServerGridSetting
    {
        public int Id { get; set; }
        public int GridType { get; set; }
        public string Name { get; set; }
        public int Index { get; set; }
        public bool Visibility { get; set; }
        public int Width { get; set; }
    }
}
