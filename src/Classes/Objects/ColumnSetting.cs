namespace VisualCronWebClient.Classes.Objects
{
    /// <summary>A saved grid column: its place, visibility and width.</summary>
    public class ColumnSetting
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public bool Visibility { get; set; }
        public int Width { get; set; }
    }
}
