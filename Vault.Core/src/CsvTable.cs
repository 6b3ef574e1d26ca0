/*
 * Pairs one row of column headers with the data rows parsed from CSV text.
 */
namespace Vault.Core;

internal sealed record CsvTable(string[] Headers, string[][] Rows);
