/*
 * Reads text files as strict UTF-8 and falls back to ISO-8859-1 when decoding or opening throws,
 * and writes text as UTF-8 after creating any missing parent directory. The whole-file readers try
 * UTF-8 first and retry once with Latin-1. The reader factories instead ask DetectFileEncoding,
 * which decodes the full file once before the file is opened a second time for the caller.
 * ReadLinesStreaming and ReadLinesLimited build on CreateStreamReaderWithSharing, and CanReadFile
 * builds on CreateStreamReader, so every reader path validates the path and checks that the file
 * exists first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brateria.Enterprise.Common.IO;

public static class EncodingTextFileHelper
{
    public static string[] ReadAllLines(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File not found: {filePath}");

        // The second UTF8Encoding argument makes invalid byte sequences throw instead of becoming
        // replacement characters, which is what sends non-UTF-8 files into the catch. The catch
        // takes any exception, so an IO failure also gets one retry; if the retry throws, that
        // exception reaches the caller.
        try
        {
            return File.ReadAllLines(filePath, new UTF8Encoding(false, true));
        }
        catch (Exception)
        {
            // ISO-8859-1 maps every byte to exactly one character, so this pass cannot fail on
            // content; for example a lone byte 0xE9, invalid as UTF-8, becomes 'é'.
            return File.ReadAllLines(filePath, Encoding.GetEncoding("iso-8859-1"));
        }
    }

    public static string ReadAllText(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File not found: {filePath}");

        // Uses the same strict-UTF-8-then-Latin-1 sequence as ReadAllLines, applied to the whole
        // text.
        try
        {
            return File.ReadAllText(filePath, new UTF8Encoding(false, true));
        }
        catch (Exception)
        {
            return File.ReadAllText(filePath, Encoding.GetEncoding("iso-8859-1"));
        }
    }

    public static StreamReader CreateStreamReader(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File not found: {filePath}");

        try
        {
            // The file is read twice: once fully inside DetectFileEncoding, then again by the
            // returned reader, which the caller must dispose.
            return new StreamReader(filePath, DetectFileEncoding(filePath));
        }
        catch (Exception)
        {
            // DetectFileEncoding catches its own errors, so this fallback is reached only when the
            // StreamReader constructor itself throws.
            return new StreamReader(filePath, Encoding.GetEncoding("iso-8859-1"));
        }
    }

    public static void WriteAllLines(string filePath, string[] lines)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

        if (lines == null)
            throw new ArgumentNullException(nameof(lines));

        // GetDirectoryName yields an empty string for a bare name such as "a.txt", so nothing is
        // created and the file goes to the working directory; for "out/a.txt" it yields "out".
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Encoding.UTF8 writes a byte order mark at the start, and an existing file is
        // overwritten.
        File.WriteAllLines(filePath, lines, Encoding.UTF8);
    }

    public static void WriteAllLines(string filePath, IEnumerable<string> lines)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

        if (lines == null)
            throw new ArgumentNullException(nameof(lines));

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllLines(filePath, lines, Encoding.UTF8);
    }

    public static void WriteAllText(string filePath, string content)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

        if (content == null)
            throw new ArgumentNullException(nameof(content));

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Like the line writers, this writes a UTF-8 byte order mark and replaces any existing
        // content.
        File.WriteAllText(filePath, content, Encoding.UTF8);
    }

    public static StreamReader CreateStreamReaderWithSharing(string filePath, FileShare fileShare = FileShare.ReadWrite, bool useBuffering = true)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File not found: {filePath}");


        // Detection runs before the stream below is opened and catches its own errors, so
        // exceptions from this method come from validation or File.Open.
        var encoding = DetectFileEncoding(filePath);

        // The default FileShare.ReadWrite lets other processes keep the file open for writing
        // while it is read here.
        var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, fileShare);

        Stream inputStream = useBuffering ? new BufferedStream(fileStream) : fileStream;

        // Disposing the returned reader also closes the buffered wrapper and the underlying file
        // stream.
        return new StreamReader(inputStream, encoding);
    }

    public static IEnumerable<string> ReadLinesStreaming(string filePath, FileShare fileShare = FileShare.ReadWrite, bool useBuffering = true)
    {
        // Because this is an iterator, nothing here runs, not even path validation, until the
        // first MoveNext. The reader is disposed when enumeration ends or the enumerator is
        // disposed.
        using var reader = CreateStreamReaderWithSharing(filePath, fileShare, useBuffering);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            yield return line;
        }
    }

    public static List<string> ReadLinesLimited(string filePath, int maxLines, FileShare fileShare = FileShare.ReadWrite, bool useBuffering = true)
    {
        var lines = new List<string>();
        using var reader = CreateStreamReaderWithSharing(filePath, fileShare, useBuffering);
        string line;
        int count = 0;

        // ReadLine runs before the count test, so once the limit is reached one extra line is
        // consumed and dropped. For example, maxLines 2 on a five-line file reads three lines and
        // returns two; a zero or negative limit returns an empty list.
        while ((line = reader.ReadLine()) != null && count < maxLines)
        {
            lines.Add(line);
            count++;
        }

        return lines;
    }

    /// <summary>
    /// Returns UTF-8 whenever the whole file decodes as valid UTF-8. ISO-8859-1 is returned only
    /// when opening or reading throws.
    /// </summary>
    private static Encoding DetectFileEncoding(string filePath)
    {
        try
        {
            // ReadWrite sharing lets detection open files that another process is writing.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fileStream, new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: true))
            {
                char[] buffer = new char[1024];
                // The characters are discarded; reading to the end forces every byte through the
                // throwing decoder, so an invalid sequence anywhere lands in the catch.
                while (reader.Read(buffer, 0, buffer.Length) > 0) { }
                return Encoding.UTF8;
            }
        }
        catch (Exception)
        {
            return Encoding.GetEncoding("iso-8859-1");
        }
    }

    public static bool CanReadFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return false;

        try
        {
            // Only the first line is read, so an empty file counts as readable and later content
            // is not checked.
            using (var reader = CreateStreamReader(filePath))
            {
                reader.ReadLine();
                return true;
            }
        }
        catch
        {
            // Any failure, including a locked or inaccessible file, is reported as false rather
            // than thrown.
            return false;
        }
    }
}
