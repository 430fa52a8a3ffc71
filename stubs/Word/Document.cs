// Stands in for Microsoft Word (Microsoft.Office.Interop.Word): an in-memory document of three stories
// (main text, footnotes, endnotes) whose edits move the content controls, notes and selection after them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Word;

public sealed class Document
{
    private readonly Dictionary<WdStoryType, string> stories = new();
    internal readonly List<Range> Anchored = new();
    internal readonly List<ContentControl> Controls = new();

    internal Document(string name, string path, string text, bool readOnly)
    {
        Name = name;
        Path = path;
        ReadOnly = readOnly;
        stories[WdStoryType.wdMainTextStory] = text;
        stories[WdStoryType.wdFootnotesStory] = string.Empty;
        stories[WdStoryType.wdEndnotesStory] = string.Empty;
        Selection = new Selection(Anchor(Range(0, 0)));
        Footnotes = new Notes(this, WdStoryType.wdFootnotesStory);
        Endnotes = new Notes(this, WdStoryType.wdEndnotesStory);
        Variables = new Variables(this);
    }

    public string Name { get; }

    public string Path { get; }

    public string FullName => Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name);

    public bool ReadOnly { get; }

    public bool Saved { get; internal set; } = true;

    /// <summary>
    /// Always reports no protection here, whereas Word reports the document's actual protection.
    /// </summary>
    public WdProtectionType ProtectionType => WdProtectionType.wdNoProtection;

    public Range Content => Range(0, stories[WdStoryType.wdMainTextStory].Length);

    public Paragraphs Paragraphs => Content.Paragraphs;

    public ContentControls ContentControls =>
        new(this, Controls.Where(control => control.Range.StoryType == WdStoryType.wdMainTextStory));

    public Notes Footnotes { get; }

    public Notes Endnotes { get; }

    public Variables Variables { get; }

    internal Selection Selection { get; }

    public Range Range(int start, int end)
    {
        return new Range(this, WdStoryType.wdMainTextStory, start, end);
    }

    public void Save()
    {
        // Only the main story is written, as plain text; notes, content controls and variables are
        // dropped. Word saves the whole document in its file format.
        File.WriteAllText(FullName, stories[WdStoryType.wdMainTextStory].Replace('\r', '\n'));
        Saved = true;
    }

    internal string Text(WdStoryType storyType)
    {
        return stories[storyType];
    }

    internal Range Anchor(Range range)
    {
        Anchored.Add(range);
        return range;
    }

    internal void Replace(Range range, string text)
    {
        int start = range.Start, end = range.End, delta = text.Length - (end - start);
        var story = stories[range.StoryType];
        stories[range.StoryType] = story.Substring(0, start) + text + story.Substring(end);
        foreach (var other in Anchored.Where(other => other != range && other.StoryType == range.StoryType))
        {
            if (other.Start >= end)
            {
                other.SetRange(other.Start + delta, other.End + delta);
            }
            else
            {
                other.SetRange(
                    Math.Min(other.Start, start),
                    other.End <= start ? other.End : other.End >= end ? other.End + delta : start + text.Length);
            }
        }

        range.SetRange(start, start + text.Length);
        Saved = false;
    }

    internal Paragraphs ParagraphsIn(Range range)
    {
        var text = stories[range.StoryType];
        var paragraphs = new List<Paragraph>();
        for (var start = 0; start < text.Length;)
        {
            var end = text.IndexOf('\r', start) + 1;
            end = end == 0 ? text.Length : end;
            if (start < Math.Max(range.End, range.Start + 1) && end > range.Start)
            {
                paragraphs.Add(new Paragraph(new Range(this, range.StoryType, start, end)));
            }
            start = end;
        }

        return new Paragraphs(paragraphs);
    }
}

public sealed class Variables : IEnumerable
{
    private readonly Document document;
    private readonly List<Variable> items = new();

    internal Variables(Document document)
    {
        this.document = document;
    }

    public Variable Add(string name, object value)
    {
        // A name already present is added a second time here, whereas Word raises an error for an
        // existing variable name.
        var variable = new Variable(document, name) { Value = Convert.ToString(value) };
        items.Add(variable);
        return variable;
    }

    public IEnumerator GetEnumerator()
    {
        return items.ToList().GetEnumerator();
    }
}

public sealed class Variable
{
    private readonly Document document;
    private string? value;

    internal Variable(Document document, string name)
    {
        this.document = document;
        Name = name;
    }

    public string Name { get; }

    public string? Value
    {
        get => value;
        set
        {
            this.value = value;
            document.Saved = false;
        }
    }
}
