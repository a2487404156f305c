/*
 * Reads an uploaded .xls or .xlsx stream into trimmed string rows from the sheet ExcelDataReader
 * starts on, formatting values with Turkish culture. A ZIP-based file is size-checked from its
 * archive directory before parsing. Row and column counts are bounded. Library and stream errors
 * are rethrown as ArgumentException so the endpoint wrapper answers them with 400.
 */
using ExcelDataReader;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace BrivoVel.Server;

internal static class DataTransferWorkbookReader
{
    internal static object Read(Stream stream)
    {
        // ExcelDataReader needs the code-pages provider on .NET to decode legacy .xls text
        // encodings.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            long startPosition = stream.Position;
            // The stream must be seekable: two bytes are peeked and the position restored. A
            // stream shorter than two bytes throws EndOfStreamException, which is reported below
            // as missing content.
            byte[] signature = new byte[2]; stream.ReadExactly(signature); stream.Position = startPosition;
            if (signature[0] == 0x50 && signature[1] == 0x4B) using (ZipArchive archive = new(stream, ZipArchiveMode.Read, true))
            {
                // Sums the declared uncompressed entry lengths before any parsing, so an archive
                // that would inflate past 100 MB, or one with over 10,000 entries, is refused.
                if (archive.Entries.Count > 10000 || archive.Entries.Sum(e => e.Length) > 100 * 1024 * 1024) throw new ArgumentException("Açılmış Excel içeriği 100 MB sınırını aşıyor.");
                stream.Position = startPosition;
            }
            // LeaveOpen keeps the caller's stream alive after the reader is disposed.
            using var reader = ExcelReaderFactory.CreateReader(stream, new ExcelReaderConfiguration { LeaveOpen = true });

            var rows = new List<string[]>();
            var culture = CultureInfo.GetCultureInfo("tr-TR");
            if (reader.FieldCount > 16384)
                throw new ArgumentException("Excel sütun sayısı sınırı aşıyor.");
            while (reader.Read())
            {
                // The check runs before adding, so at most 10,000 rows are kept and the 10,001st
                // throws; no partial result is returned.
                if (rows.Count >= 10000)
                    throw new ArgumentException("Excel dosyası 10.000 satırı aşıyor; kısmi dosya yüklenmedi.");
                var row = new string[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    // Dates become dd.MM.yyyy HH:mm:ss, booleans 1 or 0, and numbers use tr-TR, so
                    // 1234.5 becomes "1234,5". Null cells become empty strings.
                    row[i] = reader.GetValue(i) switch
                    {
                        null => "",
                        DateTime value => value.ToString("dd.MM.yyyy HH:mm:ss", culture),
                        bool value => value ? "1" : "0",
                        IFormattable value => value.ToString(null, culture) ?? "",
                        _ => reader.GetValue(i)?.ToString() ?? ""
                    };
                }

                rows.Add(row);
            }

            while (rows.Count > 0 && rows[^1].All(string.IsNullOrWhiteSpace)) rows.RemoveAt(rows.Count - 1);
            // Trailing rows made only of blank cells have already been dropped here, so an empty
            // sheet yields an empty rows list.
            return new { sheet = reader.Name, rows };
        }
        catch (ExcelDataReader.Exceptions.ExcelReaderException)
        {
            throw new ArgumentException("Excel dosyası okunamadı. Geçerli, parolasız bir .xls veya .xlsx dosyası seçin.");
        }
        catch (InvalidDataException)
        {
            throw new ArgumentException("Excel dosyasının içeriği geçersiz.");
        }
        catch (EndOfStreamException)
        {
            throw new ArgumentException("Excel dosyasının içeriği eksik.");
        }
    }
}
