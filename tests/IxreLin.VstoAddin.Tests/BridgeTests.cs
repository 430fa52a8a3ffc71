/*
 * Tests the bridge dispatcher end to end on a Word document opened from a temporary text file.
 * Each test sends JSON requests through Dispatch and parses the JSON reply with
 * JavaScriptSerializer. It checks both the reply fields and document.Content.Text, so it fails on
 * a wrong answer or on a wrong edit. The Call, Result and Error helpers wrap a method name and a
 * params string into a request with id 7 and unpack the reply. xUnit builds a new instance for
 * each test, so the constructor and Dispose give every test its own file, document and dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using IxreLin.WordAddin.Beta.UI;
using IxreLin.WordHost.Bridge;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace IxreLin.VstoAddin.Tests;

public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// These tag constants are JSON objects left open on purpose: callers append more members and a
    /// closing brace, or just the closing brace, to finish them.
    /// </summary>
    private const string Tag1 = "{\"wordAnchorTag\":\"citation-agent:s1:anchor_1\"";
    private const string Tag2 = "{\"wordAnchorTag\":\"citation-agent:s1:anchor_2\"";
    /// <summary>
    /// This prefix stops inside the binding_digest string, so callers append the digest and then a
    /// quote and two braces to close the string, the identity object and the request object.
    /// </summary>
    private const string Identity = "{\"identity\":{\"managed_document_id\":\"doc-1\",\"managed_document_branch_id\":\"main\","
        + "\"word_session_id\":\"ws-1\",\"version_id\":\"v1\",\"registry_revision_id\":\"r1\",\"binding_digest\":\"";

    private static readonly JavaScriptSerializer Json = new();
    /// <summary>
    /// A 32-digit Guid name keeps each test's file apart from every other test's file.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
    private readonly Word.Application application = new();
    private readonly Word.Document document;
    /// <summary>
    /// This field is not readonly because the write-refusal test swaps in dispatchers with other
    /// flags partway through.
    /// </summary>
    private BridgeDispatcher dispatcher;

    public BridgeTests()
    {
        // The text holds three paragraphs, the middle one empty; once opened, each paragraph ends
        // in a carriage return, as the Content.Text assertions below show.
        File.WriteAllText(path, "Intro text.\n\nClosing text.\n");
        document = application.Documents.Open(path);
        dispatcher = new BridgeDispatcher(new WordReadOnlyContext(application, true), true);
    }

    public void Dispose()
    {
        // The read-only test sets the ReadOnly attribute on this file, and File.Delete throws on a
        // read-only file, so the attribute is cleared first.
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    [Fact]
    public void BridgeAnswersTheNamedMethodUnderTheMessageId()
    {
        // This call bypasses the helpers to show that a string id comes back unchanged, just as
        // Call's numeric id 7 does.
        var reply = (Dictionary<string, object>)Json.DeserializeObject(dispatcher.Dispatch("{\"id\":\"req-1\",\"method\":\"supportsWordNotes\"}"));

        Assert.Equal("req-1", reply["id"]);
        Assert.Equal(true, reply["ok"]);
        Assert.Equal(true, ((Dictionary<string, object>)reply["result"])["supported"]);
    }

    [Fact]
    public void ReadsReportTheHostSelectionParagraphAndDocument()
    {
        // In "Intro text." offsets 0 to 5 hold "Intro " and the end is exclusive, so 6 to 10
        // selects exactly "text".
        document.Range(6, 10).Select();

        var ready = Result<Dictionary<string, object>>("ready");
        var selection = Result<Dictionary<string, object>>("readSelection");
        var paragraph = Result<Dictionary<string, object>>("readCurrentParagraph");
        var context = Result<Dictionary<string, object>>("readDocumentContext");

        Assert.Equal("16.0", ready["host_version"]);
        Assert.Equal(true, ready["writes_enabled"]);
        Assert.Equal("text", selection["selected_text"]);
        Assert.Equal("text", Result<string>("readSelectionText"));
        Assert.Equal("Intro text.", paragraph["text"]);
        // The bridge counts paragraphs from zero, while Word's Paragraphs collection counts from
        // one.
        Assert.Equal(0, paragraph["paragraph_index"]);
        Assert.Equal(3, context["paragraphCount"]);
        Assert.Equal("Normal", ((Dictionary<string, object>)((object[])context["paragraphs"])[0])["style"]);
        Assert.Equal(6, context["selectionStart"]);
    }

    [Fact]
    public void InlineCitationsAreInsertedReplacedListedAndDeleted()
    {
        // "Intro text." is 11 characters long, so a collapsed range at 11 puts the caret just
        // before the first paragraph mark.
        document.Range(11, 11).Select();

        Result<object>("insertCitationText", Tag1 + ",\"renderedCitationText\":\"[1]\"}");
        // An insertionPosition of 0 places [2] at the document start whatever the selection is.
        // The text key works here in place of renderedCitationText.
        Result<object>("insertCitationText", Tag2 + ",\"text\":\"[2]\",\"insertionPosition\":0}");
        Assert.Equal("[2]Intro text.[1]\r\rClosing text.\r", document.Content.Text);
        // Anchors are listed in document order, so anchor_2 at offset 0 comes first.
        Assert.Equal(new object[] { "citation-agent:s1:anchor_2", "citation-agent:s1:anchor_1" }, Result<object[]>("listAnchors"));

        // Inserting an existing tag again rewrites that anchor and reports replaced; the text at
        // the end of the test shows a single [1, 3].
        Assert.Equal(true, Result<Dictionary<string, object>>("insertCitationText", Tag1 + ",\"renderedCitationText\":\"[1, 3]\"}")["replaced"]);
        Assert.Equal("[1, 3]", Result<Dictionary<string, object>>("findAnchor", Tag1 + "}")["text"]);
        Assert.Equal(true, Result<Dictionary<string, object>>("deleteAnchor", Tag2 + "}")["deleted"]);
        Assert.Equal(false, Result<Dictionary<string, object>>("verifyCitationAnchor", Tag2 + "}")["found"]);
        Assert.Equal("Intro text.[1, 3]\r\rClosing text.\r", document.Content.Text);
        Assert.Equal("s1", Result<Dictionary<string, object>>("readDocumentSessionIdFromAnchors")["documentSessionId"]);
        Assert.StartsWith("vsto_", Result<string>("newAnchorClientId"));
    }

    [Fact]
    public void NoteCitationsAreInsertedSelectedAndConverted()
    {
        document.Range(11, 11).Select();

        Result<object>("insertCitationText", Tag1 + ",\"renderMode\":\"footnote\",\"renderedFootnoteText\":\"Author, Title.\"}");
        Assert.Equal("Intro text.\u0002\r\rClosing text.\r", document.Content.Text);
        Assert.Equal("Author, Title.", document.Footnotes.Cast<Word.Footnote>().Single().Range.Text);
        Assert.Equal("footnote", Result<Dictionary<string, object>>("detectCitationRenderMode", Tag1 + "}")["renderMode"]);

        // Offset 20 falls inside "Closing", away from the anchor at 11, so no anchor tag is found
        // until selectCitationAnchor moves the selection.
        document.Range(20, 20).Select();
        Assert.Equal(false, Result<Dictionary<string, object>>("readSelectedAnchorTag")["found"]);
        Result<object>("selectCitationAnchor", Tag1 + "}");
        Assert.Equal("citation-agent:s1:anchor_1", Result<Dictionary<string, object>>("readSelectedAnchorTag")["wordAnchorTag"]);

        // Converting to an endnote moves the note into the endnote story and keeps the reference
        // character in place, so the main text is unchanged.
        Result<object>("convertCitationAnchor", Tag1 + ",\"targetRenderMode\":\"endnote\",\"renderedFootnoteText\":\"Author 2020.\"}");
        Assert.Empty(document.Footnotes.Cast<Word.Footnote>());
        Assert.Equal("Author 2020.", document.Endnotes.Cast<Word.Endnote>().Single().Range.Text);
        Assert.Equal("Intro text.\u0002\r\rClosing text.\r", document.Content.Text);

        Result<object>("convertCitationAnchor", Tag1 + ",\"targetRenderMode\":\"inline\",\"renderedCitationText\":\"(Author 2020)\"}");
        Assert.Empty(document.Endnotes.Cast<Word.Endnote>());
        Assert.Equal("Intro text.(Author 2020)\r\rClosing text.\r", document.Content.Text);
        Assert.Equal("inline", Result<Dictionary<string, object>>("detectCitationRenderMode", Tag1 + "}")["renderMode"]);
    }

    [Fact]
    public void SyncRewritesKnownAnchorsAndCountsMissingOnes()
    {
        document.Range(11, 11).Select();
        Result<object>("insertCitationText", Tag1 + ",\"renderedCitationText\":\"[1]\"}");
        Result<object>("insertCitationText", Tag2 + ",\"renderMode\":\"footnote\",\"renderedCitationText\":\"Note.\",\"insertionPosition\":0}");
        Assert.Equal(new object[] { "citation-agent:s1:anchor_2", "citation-agent:s1:anchor_1" }, Result<object[]>("listAnchors"));

        // anchor_3 was never inserted, so two anchors are updated and one is counted as missing.
        // The footnote anchor takes the snake_case rendered_footnote_text key.
        var sync = Result<Dictionary<string, object>>("syncCitationControls", "{\"markerFormat\":\"superscript\",\"anchors\":["
            + Tag1 + ",\"renderedCitationText\":\"[1a]\"}," + Tag2 + ",\"rendered_footnote_text\":\"Note two.\"},"
            + "{\"wordAnchorTag\":\"citation-agent:s1:anchor_3\",\"renderedCitationText\":\"[3]\"}]}");

        Assert.Equal(2, sync["updated"]);
        Assert.Equal(1, sync["missing"]);
        // The inline anchor now reads [1a], and the footnote's reference character at offset 0
        // stays as it was.
        Assert.Equal("\u0002Intro text.[1a]\r\rClosing text.\r", document.Content.Text);
        Assert.Equal("Note two.", document.Footnotes.Cast<Word.Footnote>().Single().Range.Text);
    }

    [Fact]
    public void BibliographyIsPlacedAtTheCursorThenReplacedAndDeleted()
    {
        // Offset 12 sits just after the first paragraph mark, at the start of the empty paragraph,
        // so the block fills that paragraph; each \n in the block text becomes a paragraph of its
        // own.
        document.Range(12, 12).Select();

        var created = Result<Dictionary<string, object>>("createOrReplaceBibliographyBlock",
            "{\"bibliographyBlockText\":\"References\\nAuthor. Title.\",\"bibliographyEntryFormats\":[{\"italic_fragments\":[\"Title\"]}]}");
        Assert.Equal(true, created["created"]);
        Assert.Equal("Intro text.\rReferences\rAuthor. Title.\rClosing text.\r", document.Content.Text);
        Assert.Equal(true, Result<Dictionary<string, object>>("findBibliographyBlock")["found"]);

        // A second call finds the existing block and reports updated instead of created.
        Assert.Equal(true, Result<Dictionary<string, object>>("createOrReplaceBibliographyBlock", "{\"text\":\"References\\nOther.\"}")["updated"]);
        Assert.Equal("Intro text.\rReferences\rOther.\rClosing text.\r", document.Content.Text);

        Assert.Equal(1, Result<Dictionary<string, object>>("deleteBibliographyBlock")["deletedCount"]);
        // Deleting the block leaves one empty paragraph, as in the starting text.
        Assert.Equal("Intro text.\r\rClosing text.\r", document.Content.Text);
    }

    [Fact]
    public void LibraryBindingIsKeptInDocumentVariables()
    {
        Result<object>("saveDocumentLibraryBinding", "{\"projectId\":\"p1\",\"documentSessionId\":\"s1\"}");

        var binding = Result<Dictionary<string, object>>("readDocumentLibraryBinding");
        Assert.Equal("p1", binding["projectId"]);
        Assert.Equal("s1", binding["documentSessionId"]);
        // Saving the binding into document variables leaves the document with unsaved changes,
        // unlike persistDocumentIdentityV2 below, which leaves Saved true.
        Assert.False(document.Saved);
    }

    [Fact]
    public void IdentityV2IsWrittenAndSavedWithTheDocument()
    {
        // The digest is 64 characters, the length of a SHA-256 hex string. It is sent in uppercase
        // and read back in lowercase.
        var digest = new string('A', 64);

        Assert.Equal(false, Result<Dictionary<string, object>>("writeDocumentIdentityV2UploadMarker", Identity + digest + "\"}}")["documentSaved"]);
        Assert.Equal("document_saved", Result<Dictionary<string, object>>("persistDocumentIdentityV2", Identity + digest + "\"}}")["state"]);

        var identity = Result<Dictionary<string, object>>("readDocumentIdentityV2");
        Assert.Equal("doc-1", identity["managed_document_id"]);
        Assert.Equal(new string('a', 64), identity["binding_digest"]);
        Assert.True(document.Saved);
    }

    [Fact]
    public void SavedDocumentIsReadBackAsBase64WithItsDigest()
    {
        document.Range(11, 11).Select();
        Result<object>("insertCitationText", Tag1 + ",\"renderedCitationText\":\"[1]\"}");
        // The citation just inserted leaves the document unsaved, and a backup is refused until
        // the next save.
        Assert.Equal("Save the Word document before creating a managed backup.", Error("readCompressedDocumentFile"));

        Assert.Equal("saved", Result<Dictionary<string, object>>("saveWordDocument")["saveResult"]);
        var backup = Result<Dictionary<string, object>>("readCompressedDocumentFile");

        var bytes = File.ReadAllBytes(path);
        // Saving writes the document back to the text file with \n line ends, and the base64 and
        // the digest are checked against these exact bytes.
        Assert.Equal("Intro text.[1]\n\nClosing text.\n", File.ReadAllText(path));
        Assert.Equal(Convert.ToBase64String(bytes), backup["base64"]);
        // The expected digest is lowercase hex with BitConverter's hyphens removed.
        Assert.Equal(BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(), backup["sha256"]);
    }

    [Fact]
    public void DocumentSettingsAreKeptInDocumentVariables()
    {
        Result<object>("saveCitationRenderModeSetting", "{\"value\":\"footnote\"}");
        Result<object>("saveCitationNoteGroupingSetting", "{\"value\":\"merged\"}");
        Result<object>("saveCitationRecoveryJournal", "{\"value\":\"[1,2]\"}");

        Assert.Equal("footnote", Result<Dictionary<string, object>>("readCitationRenderModeSetting")["value"]);
        Assert.Equal("merged", Result<Dictionary<string, object>>("readCitationNoteGroupingSetting")["value"]);
        Assert.Equal("[1,2]", Result<Dictionary<string, object>>("readCitationRecoveryJournal")["value"]);
    }

    [Fact]
    public void WritesAreRefusedWhenCoreWriteIsOffOrTheDocumentIsReadOnly()
    {
        // The two refusals carry different messages: a false second argument to the dispatcher
        // gives one, a false flag on the context gives the other.
        dispatcher = new BridgeDispatcher(new WordReadOnlyContext(application, true), false);
        Assert.Equal("IxreLin core write is disabled.", Error("saveCitationRenderModeSetting", "{\"value\":\"footnote\"}"));
        dispatcher = new BridgeDispatcher(new WordReadOnlyContext(application, false), true);
        Assert.Equal("IxreLin VSTO core write is disabled.", Error("saveCitationRenderModeSetting", "{\"value\":\"footnote\"}"));
        // Reads still work with writes off, and with no setting saved the render mode reads as
        // inline.
        Assert.Equal("inline", Result<Dictionary<string, object>>("readCitationRenderModeSetting")["value"]);

        File.SetAttributes(path, FileAttributes.ReadOnly);
        // Opening the file again after it is marked read-only makes a new active document; the new
        // dispatcher below works on that document, so the write is refused.
        application.Documents.Open(path);
        dispatcher = new BridgeDispatcher(new WordReadOnlyContext(application, true), true);
        Assert.Equal("The active Word document is read-only.", Error("insertCitationText", Tag1 + ",\"text\":\"[1]\"}"));
        Assert.Equal("Intro text.\r\rClosing text.\r", application.ActiveDocument!.Content.Text);
    }

    [Fact]
    public void BadMessagesAndParametersAreAnsweredWithAnError()
    {
        // Text that cannot be parsed gives no id to echo, so the reply's id is null.
        var malformed = (Dictionary<string, object>)Json.DeserializeObject(dispatcher.Dispatch("not json"));
        Assert.Null(malformed["id"]);
        Assert.Equal(false, malformed["ok"]);

        Assert.Equal("Unknown bridge method: formatDisk", Error("formatDisk"));
        Assert.Equal("Missing required bridge parameter: wordAnchorTag", Error("findAnchor"));
        // This tag lacks the anchor segment that Tag1 and Tag2 carry, so it is rejected before any
        // edit.
        Assert.Equal("The Word anchor tag is not a valid IxreLin citation anchor.", Error("insertCitationText", "{\"wordAnchorTag\":\"citation-agent:s1\",\"text\":\"[1]\"}"));
        Assert.Equal("The Word V2 identity binding digest is invalid.", Error("persistDocumentIdentityV2", Identity + "xyz\"}}"));
        Assert.Equal("Unsupported citation render mode setting.", Error("saveCitationRenderModeSetting", "{\"value\":\"sidenote\"}"));
        Assert.Equal("Intro text.\r\rClosing text.\r", document.Content.Text);
    }

    [Fact]
    public void FirstBibliographyIsRefusedWhileTextIsSelected()
    {
        // Offsets 0 to 5 select "Intro"; with text selected, the first bibliography creation is
        // refused, and the next assertion shows the document unchanged.
        document.Range(0, 5).Select();

        Assert.Equal("首次生成参考文献表时，请取消正文选区并将光标放在空白段落中。", Error("createOrReplaceBibliographyBlock", "{\"text\":\"References\"}"));
        Assert.Equal("Intro text.\r\rClosing text.\r", document.Content.Text);
    }

    /// <summary>
    /// The bridge's error text becomes the assertion message, so a failing call shows its reason.
    /// The cast relies on JavaScriptSerializer's shapes: a dictionary for an object, object[] for
    /// an array, int for a small integer.
    /// </summary>
    private T Result<T>(string method, string parameters = "{}")
    {
        var reply = Call(method, parameters);
        Assert.True((bool)reply["ok"], reply.TryGetValue("error", out var error) ? (string)error : null);
        return (T)reply["result"];
    }

    private string Error(string method, string parameters = "{}")
    {
        var reply = Call(method, parameters);
        Assert.Equal(false, reply["ok"]);
        // Even a failed call must echo the request id.
        Assert.Equal(7, reply["id"]);
        return (string)reply["error"];
    }

    /// <summary>
    /// The method name is pasted in unescaped, so it must not contain quotes. The parameters must
    /// be a complete JSON value.
    /// </summary>
    private Dictionary<string, object> Call(string method, string parameters)
    {
        return (Dictionary<string, object>)Json.DeserializeObject(
            dispatcher.Dispatch("{\"id\":7,\"method\":\"" + method + "\",\"params\":" + parameters + "}"));
    }
}
