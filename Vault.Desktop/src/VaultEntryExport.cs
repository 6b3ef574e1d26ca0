/*
 * Turns vault entries into XML, CSV or PDF export files. WriteFile checks the extension against
 * the chosen format, then hands a temporary file stream to Write. Write maps each entry through
 * MapEntry into ExportEntry records and passes them to the writer for that format. The mapping is
 * lazy, so it runs while the format writer enumerates. The options decide which secret fields and
 * notes reach the records, and the writers serialize only what is there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Vault.Core;

namespace Vault.Desktop
{
    internal static class VaultEntryExport
    {
        // Schreibt zuerst mit CreateNew in eine Datei mit zufälligem Namen im Zielverzeichnis,
        // flusht sie auf den Datenträger und verschiebt sie erst danach an den Zielnamen.
        // Eine bereits vorhandene Zieldatei wird dabei ersetzt. Schlägt etwas fehl, bleibt
        // das Original unangetastet und die temporäre Datei wird entfernt.
        internal static void WriteFile(string path, VaultData vault, IReadOnlyList<Entry> entries, EntryExportOptions options)
        {
            var fullPath = Path.GetFullPath(path);
            // Compared case-insensitively, so "backup.CSV" is accepted for the CSV format, while
            // "backup.txt" throws before any file is touched.
            if (!string.Equals(Path.GetExtension(fullPath), "." + options.Format.Extension, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Die Dateiendung passt nicht zum Exportformat.");
            }

            // Overwriting is allowed only if the target existed at this point; a target created
            // later makes the move throw, and the temporary file is then deleted.
            var replacing = File.Exists(fullPath);
            var temporaryPath = Path.Combine(Path.GetDirectoryName(fullPath)!, $".samabhash-export-{Guid.NewGuid():N}.tmp");
            var deleteTemporary = false;
            try
            {
                using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set only after CreateNew succeeded, so a name collision never deletes a file
                    // this call did not create.
                    deleteTemporary = true;
                    Write(stream, vault, entries, options);
                    // Forces the data to disk before the rename makes the file visible under its
                    // final name.
                    stream.Flush(flushToDisk: true);
                }

                File.Move(temporaryPath, fullPath, overwrite: replacing);
                deleteTemporary = false;
            }
            finally
            {
                if (deleteTemporary)
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch (Exception cleanupFailure) when (cleanupFailure is IOException or UnauthorizedAccessException)
                    {
                        // A failed delete surfaces as this IOException carrying the temporary
                        // path, with the delete error as its inner exception.
                        throw new IOException($"Der Export wurde abgebrochen. Die temporäre Datei „{temporaryPath}“ konnte nicht entfernt werden.", cleanupFailure);
                    }
                }
            }
        }

        internal static void Write(Stream stream, VaultData vault, IReadOnlyList<Entry> entries, EntryExportOptions options)
        {
            // ToDictionary throws if two categories share an Id.
            var categories = vault.Categories.ToDictionary(category => category.Id, category => category.Name);
            // Deferred: MapEntry runs for each entry while the chosen writer enumerates, not here.
            var exportEntries = entries.Select(entry => MapEntry(vault, entry, categories, options));
            // Record equality compares Name and Extension, so an equal instance built elsewhere
            // also matches this branch.
            if (options.Format == EntryExportFormat.Xml)
            {
                WriteXml(stream, exportEntries);
            }
            else if (options.Format == EntryExportFormat.Csv)
            {
                WriteCsv(stream, exportEntries);
            }
            else if (options.Format == EntryExportFormat.Pdf)
            {
                VaultPdfExport.Write(stream, exportEntries);
            }
            else
            {
                throw new ArgumentException("Wähle ein gültiges Exportformat.");
            }
        }

        private static ExportEntry MapEntry(VaultData vault, Entry entry, Dictionary<Guid, string> categories, EntryExportOptions options)
        {
            var template = EntryTemplates.Resolve(entry, vault.CustomTemplates);
            // Keeps the template's field order, drops fields the entry has no value for, and drops
            // secret fields unless IncludeSecrets is set.
            var fields = template.Fields
                .Where(field => (options.IncludeSecrets || !field.IsSecret) && entry.Fields.ContainsKey(field.Id))
                .Select(field => new ExportField(field.Id, field.Label, entry.Fields[field.Id], field.IsSecret))
                .ToArray();
            // Category becomes null when the entry has none or its Id is missing from the vault's
            // categories; Notes becomes null when excluded, which tells the writers to leave notes
            // out.
            return new ExportEntry(
                entry.Id,
                entry.Title,
                entry.CategoryId is { } categoryId ? categories.GetValueOrDefault(categoryId) : null,
                template.Id,
                template.Name,
                entry.IsFavorite,
                options.IncludeNotes ? entry.Notes : null,
                fields);
        }

        private static void WriteXml(Stream stream, IEnumerable<ExportEntry> entries)
        {
            // Entitize writes line breaks in values as character references, so a reader does not
            // normalize them.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                NewLineHandling = NewLineHandling.Entitize
            };
            using var xml = XmlWriter.Create(stream, settings);
            xml.WriteStartDocument();
            xml.WriteStartElement("SamabhashExport");
            xml.WriteAttributeString("version", "1");

            foreach (var entry in entries)
            {
                xml.WriteStartElement("Eintrag");
                xml.WriteAttributeString("id", entry.Id.ToString("D"));
                xml.WriteAttributeString("vorlage", entry.TemplateId);
                xml.WriteAttributeString("favorit", XmlConvert.ToString(entry.IsFavorite));
                WriteElement(xml, "Titel", entry.Title);
                // Kategorie is always written, empty when there is no category, while Notizen
                // below appears only when notes were included.
                WriteElement(xml, "Kategorie", entry.Category ?? "");
                WriteElement(xml, "Vorlagenname", entry.TemplateName);
                if (entry.Notes is not null)
                {
                    WriteElement(xml, "Notizen", entry.Notes);
                }

                foreach (var field in entry.Fields)
                {
                    xml.WriteStartElement("Feld");
                    xml.WriteAttributeString("id", field.Id);
                    xml.WriteAttributeString("verdeckt", XmlConvert.ToString(field.IsSecret));
                    WriteElement(xml, "Name", field.Label);
                    WriteElement(xml, "Wert", field.Value);
                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
            }

            xml.WriteEndDocument();
        }

        private static void WriteElement(XmlWriter writer, string name, string value)
        {
            writer.WriteStartElement(name);
            try
            {
                XmlConvert.VerifyXmlChars(value);
            }
            catch (XmlException)
            {
                writer.WriteAttributeString("encoding", "base64-utf8");
                writer.WriteString(Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
                writer.WriteEndElement();
                return;
            }

            writer.WriteString(value);
            writer.WriteEndElement();
        }

        private static void WriteCsv(Stream stream, IEnumerable<ExportEntry> entries)
        {
            // UTF-8 with a byte order mark; leaveOpen keeps the caller's stream usable after
            // disposing this writer flushes it.
            using var writer = new StreamWriter(stream, new UTF8Encoding(true), leaveOpen: true)
            {
                NewLine = "\r\n"
            };
            WriteRow(writer, "Eintrag-ID", "Titel", "Kategorie", "Vorlage", "Favorit", "Feld-ID", "Feld", "Wert");
            foreach (var entry in entries)
            {
                var entryId = entry.Id.ToString("D");
                var category = entry.Category ?? "";
                var favorite = entry.IsFavorite ? "Ja" : "Nein";
                // An entry gets one row per field plus one for notes, so two fields and notes give
                // three rows; this blank row appears only when the entry would otherwise get none.
                if (entry.Fields.Count == 0 && entry.Notes is null)
                {
                    WriteRow(writer, entryId, entry.Title, category, entry.TemplateName, favorite, "", "", "");
                }

                foreach (var field in entry.Fields)
                {
                    WriteRow(writer, entryId, entry.Title, category, entry.TemplateName, favorite, field.Id, field.Label, field.Value);
                }

                if (entry.Notes is { } notes)
                {
                    WriteRow(writer, entryId, entry.Title, category, entry.TemplateName, favorite, "", "Notizen", notes);
                }
            }
        }

        /// <summary>
        /// Semicolon-separated, every cell quoted with inner quotes doubled, CRLF-terminated; a
        /// cell =1+1 is written as "'=1+1" and a"b as "a""b".
        /// </summary>
        private static void WriteRow(TextWriter writer, params string[] cells)
        {
            for (var index = 0; index < cells.Length; index++)
            {
                if (index > 0)
                {
                    writer.Write(';');
                }

                var cell = cells[index];
                writer.Write('"');
                if (NeedsFormulaEscape(cell))
                {
                    writer.Write('\'');
                }

                writer.Write(cell.Replace("\"", "\"\"", StringComparison.Ordinal));
                writer.Write('"');
            }

            writer.WriteLine();
        }

        /// <summary>
        /// Leading whitespace, control and format characters are skipped before the check, so " -5"
        /// is prefixed like "-5", while "5-3" and "" are not; a control character in first place is
        /// always prefixed.
        /// </summary>
        private static bool NeedsFormulaEscape(string value)
        {
            if (value.Length > 0 && char.IsControl(value[0]))
            {
                return true;
            }

            foreach (var character in value)
            {
                if (char.IsWhiteSpace(character) || char.IsControl(character)
                    || char.GetUnicodeCategory(character) == UnicodeCategory.Format)
                {
                    continue;
                }

                // Also covers the fullwidth forms of the four signs.
                return character is '+' or '-' or '=' or '@'
                    or '\uFF0B' or '\uFF0D' or '\uFF1D' or '\uFF20';
            }

            return false;
        }

        internal sealed record ExportEntry(
            Guid Id,
            string Title,
            string? Category,
            string TemplateId,
            string TemplateName,
            bool IsFavorite,
            string? Notes,
            IReadOnlyList<ExportField> Fields);

        /// <summary>
        /// In the XML output IsSecret becomes the verdeckt attribute; the CSV rows omit it.
        /// </summary>
        internal sealed record ExportField(string Id, string Label, string Value, bool IsSecret);
    }
}
