// Stands in for Microsoft Word (Microsoft.Office.Interop.Word), which does not run here:
// the application, its open documents and the selection of the active one.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Word;

public sealed class Application
{
    /// <summary>
    /// Fixed here, whereas Word reports the version of the installed application.
    /// </summary>
    public string Version => "16.0";

    public Documents Documents { get; } = new();

    /// <summary>
    /// This is null with no document open, whereas Word throws instead.
    /// </summary>
    public Document? ActiveDocument => Documents.Active;

    public Selection? Selection => ActiveDocument?.Selection;
}

public sealed class Documents
{
    private readonly List<Document> items = new();

    public int Count => items.Count;

    internal Document? Active => items.LastOrDefault();

    public Document Open(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var text = string.Concat(File.ReadAllLines(fullPath, Encoding.UTF8).Select(line => line + "\r"));
        var readOnly = (File.GetAttributes(fullPath) & FileAttributes.ReadOnly) != 0;
        return Added(new Document(Path.GetFileName(fullPath), Path.GetDirectoryName(fullPath)!, text == string.Empty ? "\r" : text, readOnly));
    }

    public Document Add()
    {
        return Added(new Document("Document1", string.Empty, "\r", false));
    }

    private Document Added(Document document)
    {
        items.Add(document);
        return document;
    }
}

public sealed class Selection
{
    internal Selection(Range span)
    {
        Span = span;
    }

    internal Range Span { get; }

    public Range Range => Span.Duplicate;
}
