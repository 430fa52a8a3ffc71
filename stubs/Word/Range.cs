// Stands in for Microsoft Word (Microsoft.Office.Interop.Word): a span of one story, its paragraphs,
// style, character formatting and find. Formatting values stay on their objects; nothing renders them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word;

public sealed class Range
{
    private readonly Document document;

    internal Range(Document document, WdStoryType storyType, int start, int end)
    {
        this.document = document;
        StoryType = storyType;
        Start = start;
        End = end;
    }

    public WdStoryType StoryType { get; internal set; }

    public int Start { get; set; }

    public int End { get; set; }

    public string Text
    {
        get => document.Text(StoryType).Substring(Start, End - Start);
        set => document.Replace(this, value ?? string.Empty);
    }

    public Range Duplicate => new(document, StoryType, Start, End);

    public Paragraphs Paragraphs => document.ParagraphsIn(this);

    public ContentControls ContentControls => new(document, document.Controls.Where(control =>
        control.Range.StoryType == StoryType && control.Range.Start >= Start && control.Range.End <= End));

    public Font Font { get; } = new();

    public Find Find => new(this);

    /// <summary>
    /// This stub always gives a style named Normal, whatever the range holds; Word returns the
    /// range's own style.
    /// </summary>
    public object Style => new Style("Normal");

    public void SetRange(int start, int end)
    {
        Start = start;
        End = end;
    }

    public void Select()
    {
        var selection = document.Selection.Span;
        selection.StoryType = StoryType;
        selection.SetRange(Start, End);
    }
}

public sealed class Paragraphs : IEnumerable
{
    private readonly List<Paragraph> items;

    internal Paragraphs(List<Paragraph> items)
    {
        this.items = items;
    }

    public int Count => items.Count;

    public Paragraph this[int index] => items[index - 1];

    public IEnumerator GetEnumerator()
    {
        return items.GetEnumerator();
    }
}

public sealed class Paragraph
{
    internal Paragraph(Range range)
    {
        Range = range;
    }

    public Range Range { get; }

    /// <summary>
    /// This stub fixes every paragraph at body text; Word reports each paragraph's own outline
    /// level, such as a heading's.
    /// </summary>
    public WdOutlineLevel OutlineLevel => WdOutlineLevel.wdOutlineLevelBodyText;

    public WdParagraphAlignment Alignment { get; set; }

    public float SpaceBefore { get; set; }

    public float SpaceAfter { get; set; }

    public float LineSpacing { get; set; }

    public float LeftIndent { get; set; }

    public float FirstLineIndent { get; set; }
}

public sealed class Style
{
    internal Style(string nameLocal)
    {
        NameLocal = nameLocal;
    }

    public string NameLocal { get; }
}

public sealed class Font
{
    public int Hidden { get; set; }

    public int Superscript { get; set; }

    public int Bold { get; set; }

    public int Italic { get; set; }
}

public sealed class Find
{
    private readonly Range range;

    internal Find(Range range)
    {
        this.range = range;
    }

    public string Text { get; set; } = string.Empty;

    public bool Forward { get; set; }

    public WdFindWrap Wrap { get; set; }

    public bool Format { get; set; }

    public void ClearFormatting()
    {
    }

    /// <summary>
    /// Forward, Wrap and Format are ignored here, though Word honours them; the search runs once,
    /// inside this range only.
    /// </summary>
    public bool Execute()
    {
        var index = Text.Length == 0 ? -1 : range.Text.IndexOf(Text, StringComparison.Ordinal);
        if (index < 0)
        {
            return false;
        }

        range.SetRange(range.Start + index, range.Start + index + Text.Length);
        return true;
    }
}
