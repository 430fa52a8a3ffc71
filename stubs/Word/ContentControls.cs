// Stands in for Microsoft Word (Microsoft.Office.Interop.Word): content controls, and footnotes and endnotes
// as a reference mark in the main story with the note's text in the notes story.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word;

public sealed class ContentControls : IEnumerable
{
    private readonly Document document;
    private readonly List<ContentControl> items;

    internal ContentControls(Document document, IEnumerable<ContentControl> items)
    {
        this.document = document;
        this.items = items.OrderBy(control => control.Range.Start).ToList();
    }

    public ContentControl Add(WdContentControlType type, Range range)
    {
        // The type argument is ignored here, whereas Word creates a control of the requested type.
        var control = new ContentControl(document, document.Anchor(range.Duplicate));
        document.Controls.Add(control);
        document.Saved = false;
        return control;
    }

    public IEnumerator GetEnumerator()
    {
        return items.GetEnumerator();
    }
}

public sealed class ContentControl
{
    private readonly Document document;

    internal ContentControl(Document document, Range range)
    {
        this.document = document;
        Range = range;
    }

    public string? Tag { get; set; }

    public string? Title { get; set; }

    public WdContentControlAppearance Appearance { get; set; }

    public Range Range { get; }

    public void Delete(bool deleteContents)
    {
        document.Controls.Remove(this);
        document.Anchored.Remove(Range);
        if (deleteContents)
        {
            Range.Text = string.Empty;
        }
    }
}

public sealed class Notes : IEnumerable
{
    private readonly Document document;
    private readonly WdStoryType storyType;
    private readonly List<Note> items = new();

    internal Notes(Document document, WdStoryType storyType)
    {
        this.document = document;
        this.storyType = storyType;
    }

    public Note Add(Range range, object reference, object text)
    {
        // The reference argument is ignored, so every note gets the automatic mark. In Word, that
        // argument supplies a custom reference mark.
        var mark = document.Anchor(document.Range(range.Start, range.Start));
        mark.Text = "\u0002";
        var following = items.Where(note => note.Reference.Start > mark.Start).OrderBy(note => note.Reference.Start).FirstOrDefault();
        var position = following?.Range.Start ?? document.Text(storyType).Length;
        var body = document.Anchor(new Range(document, storyType, position, position));
        body.Text = Convert.ToString(text) + "\r";
        body.End--;
        Note added = storyType == WdStoryType.wdFootnotesStory ? new Footnote(this, mark, body) : new Endnote(this, mark, body);
        items.Add(added);
        return added;
    }

    public IEnumerator GetEnumerator()
    {
        return items.OrderBy(note => note.Reference.Start).ToList().GetEnumerator();
    }

    internal void Delete(Note note)
    {
        foreach (ContentControl control in note.Range.ContentControls)
        {
            control.Delete(false);
        }

        items.Remove(note);
        document.Anchored.Remove(note.Range);
        document.Anchored.Remove(note.Reference);
        note.Range.End++;
        note.Range.Text = string.Empty;
        note.Reference.Text = string.Empty;
    }
}

public abstract class Note
{
    private readonly Notes notes;

    internal Note(Notes notes, Range reference, Range range)
    {
        this.notes = notes;
        Reference = reference;
        Range = range;
    }

    public Range Reference { get; }

    public Range Range { get; }

    public void Delete()
    {
        notes.Delete(this);
    }
}

public sealed class Footnote : Note
{
    internal Footnote(Notes notes, Range reference, Range range)
        : base(notes, reference, range)
    {
    }
}

public sealed class Endnote : Note
{
    internal Endnote(Notes notes, Range reference, Range range)
        : base(notes, reference, range)
    {
    }
}
