using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brateria.Enterprise.Common.CsvParser;

/// <summary>
/// Reads a delimited text file record by record. Fields may be quoted with '"', a quote inside a
/// quoted field is written twice, and a quoted field may span lines. With headers the first
/// record gives the names that GetFieldHeaders returns.
/// </summary>
public class CsvReader : IDisposable
{
    private readonly TextReader _reader;
    private readonly bool _hasHeaders;
    private readonly char _delimiter;
    private string[] _headers;
    private List<string> _fields = new List<string>();

    public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _hasHeaders = hasHeaders;
        _delimiter = delimiter;
    }

    /// <summary>
    /// What happens to a record with fewer fields than the header: ThrowException (and RaiseEvent,
    /// which has no event here) throw, AdvanceToNextLine skips the record.
    /// </summary>
    public ParseErrorAction DefaultParseErrorAction { get; set; } = ParseErrorAction.RaiseEvent;

    /// <summary>
    /// The header names, or an empty array when the reader has no headers.
    /// </summary>
    public string[] GetFieldHeaders()
    {
        EnsureHeaders();
        return _headers;
    }

    /// <summary>
    /// The field of the current record at the given index.
    /// </summary>
    public string this[int field]
    {
        get
        {
            if (field < 0 || field >= _fields.Count)
                throw new ArgumentOutOfRangeException(nameof(field));
            return _fields[field];
        }
    }

    /// <summary>
    /// Moves to the next record; false at the end of the file.
    /// </summary>
    public bool ReadNextRecord()
    {
        EnsureHeaders();
        while (true)
        {
            var fields = ReadRecord();
            if (fields == null)
                return false;
            if (_hasHeaders && fields.Count < _headers.Length)
            {
                if (DefaultParseErrorAction == ParseErrorAction.AdvanceToNextLine)
                    continue;
                throw new InvalidDataException($"The record has {fields.Count} fields where the header has {_headers.Length}.");
            }
            _fields = fields;
            return true;
        }
    }

    private void EnsureHeaders()
    {
        if (_headers != null)
            return;
        _headers = _hasHeaders ? (ReadRecord()?.ToArray() ?? Array.Empty<string>()) : Array.Empty<string>();
    }

    /// <summary>
    /// Reads one record; null at the end of the file. Empty lines are passed over.
    /// </summary>
    private List<string> ReadRecord()
    {
        string line;
        do
        {
            line = _reader.ReadLine();
            if (line == null)
                return null;
        }
        while (line.Length == 0);

        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        int i = 0;
        while (true)
        {
            if (i >= line.Length)
            {
                if (quoted)
                {
                    // A quoted field goes on on the next line.
                    var next = _reader.ReadLine();
                    if (next == null)
                        break;
                    field.Append('\n');
                    line = next;
                    i = 0;
                    continue;
                }
                break;
            }

            char c = line[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else
                {
                    field.Append(c);
                }
            }
            else if (c == '"' && field.Length == 0)
            {
                quoted = true;
            }
            else if (c == _delimiter)
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else
            {
                field.Append(c);
            }
            i++;
        }
        fields.Add(field.ToString());
        return fields;
    }

    public void Dispose()
    {
        _reader.Dispose();
    }
}
