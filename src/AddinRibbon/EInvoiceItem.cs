using System;

namespace AddinRibbon
{
    /// <summary>One field of an e-invoice: its name, the colour that marks its cells, and its row in the wizard.</summary>
    public class EInvoiceItem
    {
        public string Name { get; set; }
        public int BGR24 { get; set; }
        public string Sheet { get; set; }
        public int RowNumber { get; set; }
        public bool Visibility { get; set; }
        /// <summary>The formats that have the item, a comma list, or "all".</summary>
        public string Formats { get; set; }
        public bool Completed { get; set; }
        public Func<bool> HasChanges { get; set; } = () => false;
    }
}
