/*
 * Wraps internal OCR results, pages, lines, blocks, words and characters in script-facing classes
 * whose properties read from, and in some places write to, one wrapped inner object each.
 * Collection properties build a fresh list of fresh wrappers around the same underlying items on
 * every read, so the lists cannot be edited but the items in them can. Lines, zones and words
 * change their children only through their Add, Insert and Remove methods, which act on the
 * wrapped list directly.
 */
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Scripting.Objects;

public sealed class SCOcrResult
{
	/// <summary>
	/// Has no default value, so it must be set before any other member is read; only code in this
	/// assembly can set it.
	/// </summary>
	internal OcrResult OcrResult
	{
		get;
		set;
	}

	/// <summary>
	/// A numeric cast, so a wrapped value of 0 maps to Ocr and 1 to Barcode; any other number
	/// passes through unchecked as an unnamed value.
	/// </summary>
	public RecogResultTypes ResultType => (RecogResultTypes)OcrResult.ResultType;

	public Guid ProfileId => OcrResult.ProfileId;

	public string MediaFileName => OcrResult.MediaFileName;

	/// <summary>
	/// Each read builds a new list and new wrappers, so store the result when looping; the wrappers
	/// still share the underlying objects.
	/// </summary>
	public IReadOnlyCollection<SCOcrPage> Pages => OcrResult.Pages.Select(p => new SCOcrPage { OcrPage = p }).ToList().AsReadOnly();

	public IReadOnlyCollection<SCOcrLine> Lines => OcrResult.Lines.Select(p => new SCOcrLine { OcrLine = p }).ToList().AsReadOnly();

	public enum RecogResultTypes
	{
		Ocr,
		Barcode
	}
}


public sealed class SCOcrPage
{
	internal OcrPage OcrPage
	{
		get;
		set;
	}

	public int PageIndex => OcrPage.PageIndex;

	public string Text => OcrPage.Ocr;

	public IReadOnlyCollection<SCOcrLine> Lines => OcrPage.Lines.Select(p => new SCOcrLine { OcrLine = p }).ToList().AsReadOnly();

	public IReadOnlyCollection<SCOcrBlock> Blocks => OcrPage.Blocks.Select(p => new SCOcrBlock { OcrBlock = p }).ToList().AsReadOnly();

    public IReadOnlyCollection<SCOcrWord> Words => OcrPage.Words.Select(p => new SCOcrWord { OcrWord = p }).ToList().AsReadOnly();

}

public sealed class SCOcrLine
{
    internal OcrLine OcrLine;

	/// <summary>
	/// Starts with an empty inner line, so a line built by a script has somewhere to hold words
	/// before any are added.
	/// </summary>
	public SCOcrLine()
	{
		OcrLine = new OcrLine();
	}

	public double Top => OcrLine.Top;

	public double Left => OcrLine.Left;

	public double Width => OcrLine.Width;

	public double Height => OcrLine.Height;

	public double Right => OcrLine.Right;

	public double Bottom => OcrLine.Bottom;

	public int PageIndex => OcrLine.PageIndex;
	public IReadOnlyCollection<SCOcrWord> Words => OcrLine.Words.Select(p => new SCOcrWord { OcrWord = p }).ToList().AsReadOnly();


    /// <summary>
    /// The index goes straight to the wrapped word list, which does its own range checking.
    /// </summary>
    public void RemoveWord(int index)
    {
        OcrLine.Words.RemoveAt(index);
    }
    /// <summary>
    /// Stores the word's own inner object, not a copy, so later edits through that SCOcrWord change
    /// this line too; adding the same word twice puts one object in the list twice.
    /// </summary>
    public void AddWord(SCOcrWord word)
    {
        OcrLine.Words.Add(word.OcrWord);
    }
    public void InsertWord(int index, SCOcrWord word)
    {
        OcrLine.Words.Insert(index, word.OcrWord);
    }

    public string Text => OcrLine.Text;

	public SCOcrChar FirstUnconfidentChar => new SCOcrChar { OcrChar = OcrLine.FirstUnconfidentChar};
}

/// <summary>
/// Same members as SCOcrLine over the same inner type, so a zone's bounds, words and text come from
/// an OcrLine.
/// </summary>
public sealed class SCZone
{
    internal OcrLine OcrLine;

    public SCZone()
    {
        OcrLine = new OcrLine();
    }

    public double Top => OcrLine.Top;

    public double Left => OcrLine.Left;

    public double Width => OcrLine.Width;

    public double Height => OcrLine.Height;

    public double Right => OcrLine.Right;

    public double Bottom => OcrLine.Bottom;

    public int PageIndex => OcrLine.PageIndex;
    public IReadOnlyCollection<SCOcrWord> Words => OcrLine.Words.Select(p => new SCOcrWord { OcrWord = p }).ToList().AsReadOnly();


    public void RemoveWord(int index)
    {
        OcrLine.Words.RemoveAt(index);
    }
    public void AddWord(SCOcrWord word)
    {
        OcrLine.Words.Add(word.OcrWord);
    }
    public void InsertWord(int index, SCOcrWord word)
    {
        OcrLine.Words.Insert(index, word.OcrWord);
    }

    public string Text => OcrLine.Text;

    public SCOcrChar FirstUnconfidentChar => new SCOcrChar { OcrChar = OcrLine.FirstUnconfidentChar };
}

public sealed class SCOcrBlock
{
    internal OcrBlock OcrBlock;

    public double Top => OcrBlock.Top;

    public double Left => OcrBlock.Left;

    public double Width => OcrBlock.Width;

    public double Height => OcrBlock.Height;

    public int PageIndex => OcrBlock.PageIndex;
    public IReadOnlyCollection<SCOcrWord> Words => OcrBlock.Words.Select(p => new SCOcrWord { OcrWord = p }).ToList().AsReadOnly();

    public string Text => OcrBlock.Text;
}

[System.Serializable]
public class SCOcrWord
{
    internal OcrWord OcrWord;

    public SCOcrWord()
    {
        OcrWord = new OcrWord();
    }

    public int BlockIndex { get { return OcrWord.BlockIndex; } set { OcrWord.BlockIndex = value; } }

    /// <summary>
    /// Values above 1 are treated as percentages and divided by 100: 45 is stored as 0.45 and 150
    /// as 1.5, while 0.45 and 1 are stored as given. The getter returns the stored value, so
    /// setting 45 reads back 0.45.
    /// </summary>
    public double Top { get => OcrWord.Top; set => OcrWord.Top = value > 1 ? value /100 : value; }

    public double Left { get => OcrWord.Left; set => OcrWord.Left = value > 1 ? value /100 : value; }

    public double Width { get => OcrWord.Width; set => OcrWord.Width = value > 1 ? value /100 : value; }

    public double Height { get => OcrWord.Height; set => OcrWord.Height = value > 1 ? value /100 : value; }

    public int PageIndex { get { return OcrWord.PageIndex; } set { OcrWord.PageIndex = value; } }

    public string Text { get { return OcrWord.Text; } set { OcrWord.Text = value; } }
    public int Orientation { get { return OcrWord.Orientation; } set { OcrWord.Orientation = value; } }

    /// <summary>
    /// Read through a float cast, so a wider stored value may lose precision.
    /// </summary>
    public float Confidence { get { return (float)OcrWord.Confidence; } set { OcrWord.Confidence = value; } }
    /// <summary>
    /// Returns null, not an empty collection, when the word has no character list yet.
    /// </summary>
    public IReadOnlyCollection<SCOcrChar> Chars => OcrWord.Chars?.Select(p => new SCOcrChar { OcrChar = p}).ToList().AsReadOnly();
    public void RemoveChar(int index) {
        // The list is created first so the call never dereferences null; removing from that new
        // empty list still throws ArgumentOutOfRangeException, as does any out-of-range index.
        OcrWord.Chars ??= new List<OcrChar>();
        OcrWord.Chars.RemoveAt(index);
    }
    public void AddChar(SCOcrChar c) {
        OcrWord.Chars ??= new List<OcrChar>();
        OcrWord.Chars.Add(c.OcrChar);
    }
    public void InsertChar(int index, SCOcrChar c) {
        OcrWord.Chars ??= [];
        OcrWord.Chars.Insert(index, c.OcrChar);
	}

    public string Type => OcrWord.Type;

	/// <summary>
	/// A new wrapper is built on each read, so two reads are never the same object even when they
	/// wrap the same character.
	/// </summary>
	public SCOcrChar FirstUnconfidentChar => new SCOcrChar { OcrChar = OcrWord.FirstUnconfidentChar};
}

/// <summary>
/// Unlike SCOcrWord, coordinates are stored exactly as given, with no percentage scaling.
/// </summary>
public class SCOcrChar
{
	internal OcrChar OcrChar;

	public SCOcrChar()
	{
		OcrChar = new OcrChar();
	}

	public int BlockIndex { get => OcrChar.BlockIndex; set => OcrChar.BlockIndex = value; }

	public double Top { get => OcrChar.Top; set => OcrChar.Top = value; }

	public double Left { get => OcrChar.Left; set => OcrChar.Left = value; }

	public double Width { get => OcrChar.Width; set => OcrChar.Width = value; }

	public double Height { get => OcrChar.Height; set => OcrChar.Height = value; }

	public int PageIndex { get => OcrChar.PageIndex; set => OcrChar.PageIndex = value; }

	public string Text { get => OcrChar.Text; set => OcrChar.Text = value; }

	public int Confidence { get => OcrChar.Confidence; set => OcrChar.Confidence = value; }

	public bool IsSuspicious { get => OcrChar.IsSuspicious; set => OcrChar.IsSuspicious = value; }

	public int CharIndex { get => OcrChar.CharIndex; set => OcrChar.CharIndex = value; }
}
