namespace BrivaNix
{
    // Stores tab state information
    internal sealed class TabLayoutInfo
    {
        // Whether the tab is fixed
        public bool IsFixed { get; set; } = false;

        // Title of the tab
        public string Title { get; set; } = "";

        // Is the tab enabled or disabled
        public bool Enabled { get; set; } = true;
    }
}
