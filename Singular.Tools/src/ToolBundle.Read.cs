/*
 * Unpacks a gzip-compressed tar bundle into in-memory entries (name plus bytes). It refuses the
 * whole bundle with ToolFormatException as soon as one limit or format rule is broken, so it never
 * returns a partial list.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace Singular.Tools;

public static partial class ToolBundle
{
    /// <summary>Gunzips and reads every entry, holding the packed, unpacked and entry-count limits.</summary>
    private static List<Entry> Read(ReadOnlyMemory<byte> packed)
    {
        // The size check runs before any decompression, so an oversized input is refused without
        // being inflated.
        if (packed.Length > MaxPackedBytes)
        {
            throw new ToolFormatException($"the packed bundle is {packed.Length:N0} bytes; the limit is {MaxPackedBytes:N0}");
        }
        var entries = new List<Entry>();
        long total = 0;
        try
        {
            using var gzip = new GZipStream(new MemoryStream(packed.ToArray()), CompressionMode.Decompress);
            using var reader = new TarReader(gzip);
            while (reader.GetNextEntry() is { } entry)
            {
                // Directories, links and every other non-file entry type fail the bundle; they are
                // not skipped.
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                {
                    throw new ToolFormatException($"entry '{entry.Name}' is not a regular file; a bundle carries files only");
                }
                // The count is checked before the entry is added. Exactly MaxEntries entries pass,
                // and the next one fails.
                if (entries.Count + 1 > MaxEntries)
                {
                    throw new ToolFormatException($"the bundle has more than {MaxEntries} entries");
                }
                // Only the exact name tool.json skips CheckEntryPath; every other name is checked.
                if (entry.Name != "tool.json")
                {
                    CheckEntryPath(entry.Name);
                }
                // The running total uses the size declared in each tar header and is checked
                // before the data is copied, so an entry that crosses the limit is never read into
                // memory. With a limit of 100, entries of 60 and 50 bytes fail on the second
                // (total 110).
                total += entry.Length;
                if (total > MaxUnpackedBytes)
                {
                    throw new ToolFormatException($"the bundle unpacks to more than {MaxUnpackedBytes:N0} bytes");
                }
                using var content = new MemoryStream();
                // An entry without a data stream becomes a zero-length entry.
                entry.DataStream?.CopyTo(content);
                entries.Add(new Entry(entry.Name, content.ToArray()));
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or EndOfStreamException)
        {
            // Malformed gzip or tar data surfaces as one exception type with the cause kept
            // inside. The ToolFormatExceptions thrown above are not matched by this filter and
            // pass through unchanged.
            throw new ToolFormatException("the bundle is not a valid .tar.gz: " + ex.Message, ex);
        }
        return entries;
    }
}
