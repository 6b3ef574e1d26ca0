/*
 * Names the export formats, each pairing a display name with its file extension; All lists the
 * three in order, and ToString shows the name.
 */
using System.Collections.Generic;

namespace Vault.Desktop
{
    internal sealed record EntryExportFormat(string Name, string Extension)
    {
        internal static readonly EntryExportFormat Xml = new("XML", "xml");
        internal static readonly EntryExportFormat Csv = new("CSV", "csv");
        internal static readonly EntryExportFormat Pdf = new("PDF", "pdf");

        internal static IReadOnlyList<EntryExportFormat> All { get; } = [Xml, Csv, Pdf];

        public override string ToString() => Name;
    }
}
