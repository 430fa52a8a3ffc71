/*
 * Connects a bridge to the active Word document. It returns selection, paragraph, anchor and
 * setting data as anonymous objects or dictionaries, and it changes citations, the bibliography
 * and document variables only when core write is enabled. A citation anchor is a rich-text content
 * control whose tag matches the `citation-agent:<segment>:anchor_<n>` pattern. The anchor sits
 * either inline in the main body or around the text of a native footnote or endnote, and its
 * render mode comes from the story that holds it. Methods that change the document first check the
 * `coreWriteEnabled` gate, then whether the document is writable, then the parameters and
 * duplicate anchors. Only after these checks do they change content. Settings, library binding, a
 * recovery journal and a versioned identity are stored as document variables, read and written by
 * exact name.
 */
using IxreLin.WordHost.Bridge;
using Word = Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxreLin.WordAddin.Beta.UI;

/// <summary>
/// Holds no document reference between calls. Each public method asks the application for the
/// active document and selection again, so results follow whatever document Word currently has
/// active.
/// </summary>
internal sealed class WordReadOnlyContext : IWordCoreWriteContext, IWordReadOnlyContext
{
    /// <summary>
    /// The only handle to Word, used for every document and selection lookup.
    /// </summary>
    private readonly Word.Application application;
    /// <summary>
    /// Set once at construction and false by default. `Ready` reports it, and
    /// `EnsureCoreWriteEnabled` refuses every content or variable write while it is false.
    /// </summary>
    private readonly bool coreWriteEnabled;
    /// <summary>
    /// The middle segment allows only letters, digits, `_` and `-`, 1 to 120 characters, with no
    /// colon. For example, `citation-agent:s1:anchor_7` matches. The temporary
    /// `...:conversion:&lt;guid&gt;` tags used during conversion do not match, so anchor scans
    /// never see those controls.
    /// </summary>
    private static readonly Regex CitationAnchorTagPattern = new(
        "^citation-agent:[A-Za-z0-9_-]{1,120}:anchor_[0-9]+$",
        RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Used for a cheap `StartsWith` test before the regex runs, and as the offset for slicing out
    /// the session segment.
    /// </summary>
    private const string CitationAnchorPrefix = "citation-agent:";
    /// <summary>
    /// This tag has no `:anchor_` suffix, so the references block never passes the anchor test and
    /// is only found by exact-tag lookup.
    /// </summary>
    private const string BibliographyTag = "citation-agent:references";
    /// <summary>
    /// Document variable names are matched by exact ordinal name. Renaming any of these constants
    /// makes values already stored in existing documents unreadable.
    /// </summary>
    private const string DocumentLibraryProjectVariable = "IxreLinLibraryProjectV1";
    private const string DocumentLibrarySessionVariable = "IxreLinLibrarySessionV1";
    private const string CitationRenderModeVariable = "IxreLinCitationRenderModeV1";
    private const string CitationNoteGroupingVariable = "IxreLinCitationNoteGroupingV1";
    private const string CitationRecoveryJournalVariable = "IxreLinCitationRecoveryV1";
    /// <summary>
    /// The six V2 identity variables are written together by `WriteDocumentIdentityV2`.
    /// `ReadDocumentIdentityV2` treats the identity as present only when the managed id variable is
    /// non-empty.
    /// </summary>
    private const string DocumentIdentityManagedIdVariable = "IxreLinManagedDocumentIdV2";
    private const string DocumentIdentityBranchIdVariable = "IxreLinManagedDocumentBranchIdV2";
    private const string DocumentIdentityWordSessionIdVariable = "IxreLinManagedWordSessionIdV2";
    private const string DocumentIdentityVersionIdVariable = "IxreLinManagedVersionIdV2";
    private const string DocumentIdentityRegistryRevisionIdVariable = "IxreLinManagedRegistryRevisionIdV2";
    private const string DocumentIdentityBindingDigestVariable = "IxreLinManagedBindingDigestV2";
    /// <summary>
    /// Point values for the bibliography layout. Every entry paragraph after the heading gets this
    /// left indent and the same negative first-line indent, which produces a hanging indent.
    /// </summary>
    private const float BibliographyHangingIndentPoints = 21.3f;
    private const float BibliographyLineSpacingPoints = 12f;

    /// <summary>
    /// Rejects a null application up front, so later members can use the field without null checks.
    /// </summary>
    public WordReadOnlyContext(Word.Application application, bool coreWriteEnabled = false)
    {
        this.application = application ?? throw new ArgumentNullException(nameof(application));
        this.coreWriteEnabled = coreWriteEnabled;
    }

    /// <summary>
    /// Never throws for a missing document. `document_available` reports whether one is open, and
    /// the capability fields mirror the write gate.
    /// </summary>
    public object Ready()
    {
        // The result is only used as a presence check. The boolean return value is ignored because
        // the out value already tells whether a document was found.
        TryGetActiveDocument(out var document);

        return new
        {
            host_kind = "Microsoft Word",
            host_version = application.Version,
            protocol_version = "ixrelin.wordhost.v1",
            capability_level = coreWriteEnabled ? "core_write_beta" : "read_only",
            writes_enabled = coreWriteEnabled,
            core_write_enabled = coreWriteEnabled,
            document_available = document is not null
        };
    }

    /// <summary>
    /// Returns the selection together with a full paragraph listing of the document, so its cost
    /// grows with the paragraph count. It throws when there is no selection or no active document.
    /// </summary>
    public object ReadSelection()
    {
        var selection = application.Selection;
        if (selection is null || selection.Range is null)
        {
            throw new InvalidOperationException("No active Word selection is available.");
        }

        var range = selection.Range;
        // Word collections are 1-based, so index 1 is the first paragraph the selection touches.
        var paragraphRange = range.Paragraphs[1].Range;

        var document = RequireDocument();
        var documentContext = BuildDocumentContext(document);
        // Zero-based index in the main-body paragraph list, or -1 when no main paragraph matches,
        // for example when the selection lies in a note story.
        var currentParagraphIndex = FindParagraphIndex(document, paragraphRange.Start, paragraphRange.End);

        return new
        {
            selected_text = NormalizeText(range.Text),
            main_text = NormalizeText(range.Text),
            current_paragraph_text = NormalizeText(paragraphRange.Text),
            current_paragraph_index = currentParagraphIndex,
            document_context = documentContext,
            start = range.Start,
            end = range.End,
            story_type = range.StoryType.ToString(),
            collapsed = range.Start == range.End
        };
    }

    /// <summary>
    /// Lightweight text-only read. It does not need a document beyond the selection itself.
    /// </summary>
    public string ReadSelectionText()
    {
        return NormalizeText(RequireSelectionRange().Text);
    }

    /// <summary>
    /// Same position fields as `ReadSelection`, without the document context or paragraph lookup.
    /// </summary>
    public object ReadSelectionSnapshot()
    {
        var range = RequireSelectionRange();

        return new
        {
            text = NormalizeText(range.Text),
            main_text = NormalizeText(range.Text),
            start = range.Start,
            end = range.End,
            story_type = range.StoryType.ToString(),
            collapsed = range.Start == range.End
        };
    }

    /// <summary>
    /// Describes the first paragraph touched by the selection and its main-body index. It throws if
    /// there is no selection or document.
    /// </summary>
    public object ReadCurrentParagraph()
    {
        var paragraphRange = RequireSelectionRange().Paragraphs[1].Range;
        var currentParagraphIndex = FindParagraphIndex(RequireDocument(), paragraphRange.Start, paragraphRange.End);

        return new
        {
            text = NormalizeText(paragraphRange.Text),
            paragraph_index = currentParagraphIndex,
            start = paragraphRange.Start,
            end = paragraphRange.End,
            story_type = paragraphRange.StoryType.ToString()
        };
    }

    /// <summary>
    /// Returns `has_document = false` when nothing is open. Otherwise it returns the paragraph
    /// context dictionary with extra camelCase keys added.
    /// </summary>
    public object ReadDocumentContext()
    {
        if (!TryGetActiveDocument(out var document) || document is null)
        {
            return new { has_document = false };
        }

        // A selection is still required here, so an open document without a selection makes this
        // call throw.
        var selection = RequireSelectionRange();
        var context = BuildDocumentContext(document);
        context["hasDocument"] = true;
        context["name"] = document.Name;
        context["path"] = document.Path;
        context["readOnly"] = document.ReadOnly;
        context["saved"] = document.Saved;
        context["paragraphCount"] = document.Paragraphs.Count;
        context["selectionStart"] = selection.Start;
        context["selectionEnd"] = selection.End;
        context["storyType"] = selection.StoryType.ToString();
        return context;
    }

    /// <summary>
    /// Insert-or-replace keyed by anchor tag. With zero matching controls it inserts a new anchor.
    /// With one it rewrites that anchor in place. With more than one it throws before touching
    /// anything. An existing anchor in a different mode is refused, because changing placement is
    /// `ConvertCitationAnchor`'s job.
    /// </summary>
    public object InsertCitationText(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        // `renderedCitationText` wins, and `text` is read only when the first key is absent, null
        // or blank after trimming.
        var renderedCitationText = OptionalString(parameters, "renderedCitationText", 4000);
        if (renderedCitationText == string.Empty)
        {
            renderedCitationText = OptionalString(parameters, "text", 4000);
        }
        var renderedFootnoteText = OptionalString(parameters, "renderedFootnoteText", 20000);
        var wordAnchorTag = RequiredCitationAnchorTag(parameters);
        var markerFormat = OptionalString(parameters, "markerFormat", 40);
        var renderMode = OptionalString(parameters, "renderMode", 40);
        // An omitted mode means inline. Any other value outside the three modes is rejected before
        // any lookup.
        if (renderMode == string.Empty)
        {
            renderMode = "inline";
        }
        if (renderMode != "inline" && renderMode != "footnote" && renderMode != "endnote")
        {
            throw new InvalidOperationException("Unsupported citation render mode.");
        }
        if (markerFormat != string.Empty && markerFormat != "normal" && markerFormat != "superscript")
        {
            throw new InvalidOperationException("Unsupported inline citation marker format.");
        }
        // Inline uses the citation text. Notes prefer the footnote text and fall back to the
        // citation text. For example, mode `footnote` with empty footnote text and citation text
        // `[1]` gives `[1]`.
        var effectiveText = renderMode == "inline"
            ? renderedCitationText
            : (renderedFootnoteText != string.Empty ? renderedFootnoteText : renderedCitationText);
        if (effectiveText == string.Empty)
        {
            throw new InvalidOperationException("Missing rendered citation text.");
        }

        // Duplicates are checked before any mutation, so a document with two controls carrying
        // this tag is left unchanged.
        var existingControls = CitationControlsByTag(document, wordAnchorTag);
        if (existingControls.Count > 1)
        {
            throw new InvalidOperationException("Duplicate Word citation anchors were detected; no mutation was performed.");
        }

        if (existingControls.Count == 1)
        {
            var existing = existingControls[0];
            if (!string.Equals(RenderModeForControl(existing), renderMode, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The existing Word anchor uses a different placement mode; run conversion first.");
            }
            // Assigning to the existing control's range replaces its content in place instead of
            // adding a second anchor with the same tag.
            var replacementRange = existing.Range;
            replacementRange.Text = effectiveText;
            // Marker formatting applies only to inline anchors. For notes the control wraps note
            // text, not a marker.
            if (renderMode == "inline")
            {
                ApplyMarkerFormat(replacementRange, markerFormat);
            }
            return new { inserted = false, replaced = true, wordAnchorTag, renderedCitationText = effectiveText, renderMode };
        }

        // Only new insertions are limited to the main body. Replacements above work on any story
        // that holds the control.
        var selection = RequireSelectionRange();
        if (selection.StoryType != Word.WdStoryType.wdMainTextStory)
        {
            throw new InvalidOperationException("IxreLin core write currently supports the main document body only.");
        }

        // An explicit nonnegative `insertionPosition` overrides the cursor. Otherwise the
        // selection end is clamped into the body, and the insert helpers clamp again either way.
        var insertionPosition = OptionalNonnegativeInt(parameters, "insertionPosition")
            ?? SelectionInsertionPosition(document, selection);
        if (renderMode == "footnote" || renderMode == "endnote")
        {
            InsertNoteAtPosition(document, insertionPosition, effectiveText, wordAnchorTag, renderMode);
            return new
            {
                inserted = true,
                replaced = false,
                wordAnchorTag,
                renderedCitationText = effectiveText,
                renderMode
            };
        }

        InsertInlineAtPosition(document, insertionPosition, effectiveText, wordAnchorTag, markerFormat);
        return new { inserted = true, replaced = false, wordAnchorTag, renderedCitationText = effectiveText, renderMode };
    }

    /// <summary>
    /// Throws on duplicates, so when it returns, `duplicateCount` is always 0 and `text` is filled
    /// only for a single match.
    /// </summary>
    public object FindAnchor(Dictionary<string, object?> parameters)
    {
        var wordAnchorTag = RequiredCitationAnchorTag(parameters);
        var matching = CitationControlsByTag(RequireDocument(), wordAnchorTag);
        if (matching.Count > 1)
        {
            throw new InvalidOperationException("Duplicate Word citation anchors were detected.");
        }

        return new
        {
            found = matching.Count == 1,
            wordAnchorTag,
            duplicateCount = Math.Max(0, matching.Count - 1),
            text = matching.Count == 1 ? NormalizeText(matching[0].Range.Text) : string.Empty
        };
    }

    /// <summary>
    /// Returns distinct anchor tags in reading order. Note anchors are ordered by their reference
    /// mark in the body, not by their position in the note story, so inline and note citations
    /// interleave correctly. The parameters are not read.
    /// </summary>
    public object ListAnchors(Dictionary<string, object?> parameters)
    {
        var document = RequireDocument();
        var positioned = new List<KeyValuePair<int, string>>();
        foreach (Word.ContentControl control in AllCitationContentControls(document))
        {
            var tag = control.Tag ?? string.Empty;
            if (IsCitationAnchorTag(tag))
            {
                positioned.Add(new KeyValuePair<int, string>(
                    DocumentPositionForControl(document, control),
                    tag));
            }
        }

        // Sorting by position before de-duplicating means the earliest occurrence of a repeated
        // tag decides its place in the list.
        positioned.Sort((left, right) => left.Key.CompareTo(right.Key));
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in positioned)
        {
            // `HashSet.Add` returns false for a tag already seen, so later duplicates are dropped.
            if (seen.Add(item.Value))
            {
                ordered.Add(item.Value);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Idempotent delete. An absent tag returns `alreadyAbsent` instead of throwing, while
    /// duplicates throw before anything is removed.
    /// </summary>
    public object DeleteAnchor(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        var wordAnchorTag = RequiredCitationAnchorTag(parameters);
        var existingControls = CitationControlsByTag(document, wordAnchorTag);
        if (existingControls.Count > 1)
        {
            throw new InvalidOperationException("Duplicate Word citation anchors were detected; no mutation was performed.");
        }

        if (existingControls.Count == 0)
        {
            return new { deleted = false, alreadyAbsent = true, wordAnchorTag };
        }

        // For a note anchor this removes the whole native note, both reference mark and text, not
        // just the control.
        DeleteManagedAnchor(document, existingControls[0]);
        return new { deleted = true, alreadyAbsent = false, wordAnchorTag };
    }

    /// <summary>
    /// Unlike `FindAnchor`, duplicates are reported instead of thrown. For example, three controls
    /// with the tag give `found = false` and `duplicateCount = 2`.
    /// </summary>
    public object VerifyCitationAnchor(Dictionary<string, object?> parameters)
    {
        var wordAnchorTag = RequiredCitationAnchorTag(parameters);
        var matching = CitationControlsByTag(RequireDocument(), wordAnchorTag);

        return new
        {
            found = matching.Count == 1,
            duplicateCount = Math.Max(0, matching.Count - 1),
            wordAnchorTag
        };
    }

    /// <summary>
    /// Finds the anchor under the cursor in two ways. The selection may lie fully inside a control
    /// in the same story, or it may overlap a note's reference mark in the body, so clicking the
    /// superscript number finds a footnote anchor. The first match in scan order (body, footnotes,
    /// endnotes) wins.
    /// </summary>
    public object ReadSelectedAnchorTag()
    {
        var range = RequireSelectionRange();
        var document = RequireDocument();

        foreach (Word.ContentControl control in AllCitationContentControls(document))
        {
            if (!IsCitationAnchorTag(control.Tag))
            {
                continue;
            }

            var controlRange = control.Range;
            if (range.StoryType == controlRange.StoryType
                && range.Start >= controlRange.Start
                && range.End <= controlRange.End)
            {
                return new { found = true, wordAnchorTag = control.Tag };
            }

            var referenceRange = ReferenceRangeForControl(document, control);
            // The bounds are inclusive. A reference mark spanning 100 to 101 matches a collapsed
            // cursor at 100 or at 101.
            if (referenceRange != null
                && range.Start <= referenceRange.End
                && range.End >= referenceRange.Start)
            {
                return new { found = true, wordAnchorTag = control.Tag };
            }
        }

        return new { found = false, wordAnchorTag = string.Empty };
    }

    /// <summary>
    /// Fixed capability answer with no document access.
    /// </summary>
    public object SupportsWordNotes()
    {
        return new { supported = true, footnotes = true, endnotes = true };
    }

    /// <summary>
    /// Reports the mode from the story that currently holds the control, or an empty string when no
    /// anchor has the tag.
    /// </summary>
    public object DetectCitationRenderMode(Dictionary<string, object?> parameters)
    {
        var wordAnchorTag = RequiredCitationAnchorTag(parameters);
        var matching = CitationControlsByTag(RequireDocument(), wordAnchorTag);
        if (matching.Count > 1)
        {
            throw new InvalidOperationException("Duplicate Word citation anchors were detected.");
        }

        return new
        {
            found = matching.Count == 1,
            wordAnchorTag,
            renderMode = matching.Count == 1 ? RenderModeForControl(matching[0]) : string.Empty
        };
    }

    /// <summary>
    /// `found` depends only on the project id. A stored session id without a project id still
    /// yields `found = false`.
    /// </summary>
    public object ReadDocumentLibraryBinding()
    {
        if (!TryGetActiveDocument(out var document) || document is null)
        {
            return new { found = false, hasDocument = false };
        }

        var projectId = ReadDocumentVariable(document, DocumentLibraryProjectVariable);
        var sessionId = ReadDocumentVariable(document, DocumentLibrarySessionVariable);

        return new
        {
            found = projectId != string.Empty,
            projectId,
            documentSessionId = sessionId
        };
    }

    /// <summary>
    /// Both values are required and length-checked before either variable is written. The
    /// document's saved state is returned so the caller can decide whether to save.
    /// </summary>
    public object SaveDocumentLibraryBinding(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        var projectId = RequiredString(parameters, "projectId", maxLength: 500);
        var documentSessionId = RequiredString(parameters, "documentSessionId", maxLength: 180);
        WriteDocumentVariable(document, DocumentLibraryProjectVariable, projectId);
        WriteDocumentVariable(document, DocumentLibrarySessionVariable, documentSessionId);

        return new
        {
            saved = true,
            projectId,
            documentSessionId,
            documentSaved = document.Saved
        };
    }

    /// <summary>
    /// Returns `found = false` both for no document and for a document without a managed id. The
    /// other five fields may come back as empty strings when their variables are missing.
    /// </summary>
    public object ReadDocumentIdentityV2()
    {
        if (!TryGetActiveDocument(out var document) || document is null)
        {
            return new { found = false, hasDocument = false };
        }

        var managedDocumentId = ReadDocumentVariable(document, DocumentIdentityManagedIdVariable);
        if (managedDocumentId == string.Empty)
        {
            return new { found = false };
        }

        return new
        {
            found = true,
            schema_version = 2,
            managed_document_id = managedDocumentId,
            managed_document_branch_id = ReadDocumentVariable(document, DocumentIdentityBranchIdVariable),
            word_session_id = ReadDocumentVariable(document, DocumentIdentityWordSessionIdVariable),
            version_id = ReadDocumentVariable(document, DocumentIdentityVersionIdVariable),
            registry_revision_id = ReadDocumentVariable(document, DocumentIdentityRegistryRevisionIdVariable),
            binding_digest = ReadDocumentVariable(document, DocumentIdentityBindingDigestVariable)
        };
    }

    /// <summary>
    /// A document with an empty path has never been saved to a file, so it reports
    /// `user_action_required` instead of calling `Save`. Every exception from `Save` is folded into
    /// `failed`.
    /// </summary>
    public object SaveWordDocument()
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        if (string.IsNullOrWhiteSpace(document.Path))
        {
            return new { saveResult = "user_action_required" };
        }

        try
        {
            document.Save();
            // `Saved` is read again after saving, so a save that returns without error but leaves
            // the document dirty still reports `failed`.
            return new { saveResult = document.Saved ? "saved" : "failed" };
        }
        catch
        {
            return new { saveResult = "failed" };
        }
    }

    /// <summary>
    /// Writes the identity variables without saving, leaving persistence to a later save.
    /// </summary>
    public object WriteDocumentIdentityV2UploadMarker(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        var identity = RequiredDictionary(parameters, "identity");
        WriteDocumentIdentityV2(document, identity);

        return new { written = true, documentSaved = document.Saved };
    }

    /// <summary>
    /// Writes the identity and then tries to save. The returned state is `document_save_required`
    /// (no path yet), `document_saved`, or `save_failed_retryable`. The supplied identity
    /// dictionary is echoed back in every case.
    /// </summary>
    public object PersistDocumentIdentityV2(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        var identity = RequiredDictionary(parameters, "identity");
        // The variables are written before the path check, so even the `user_action_required`
        // outcome leaves the identity in the open document.
        WriteDocumentIdentityV2(document, identity);

        if (string.IsNullOrWhiteSpace(document.Path))
        {
            return new
            {
                state = "document_save_required",
                save_result = "user_action_required",
                identity
            };
        }

        try
        {
            document.Save();
            var state = document.Saved ? "document_saved" : "save_failed_retryable";
            return new
            {
                state,
                save_result = document.Saved ? "saved" : "failed",
                identity
            };
        }
        catch
        {
            return new
            {
                state = "save_failed_retryable",
                save_result = "failed",
                identity
            };
        }
    }

    /// <summary>
    /// Returns the bytes of the document's file on disk, base64-encoded, with their SHA-256 and
    /// length. It requires a saved document so the file matches what is open, and a path that
    /// exists on disk.
    /// </summary>
    public object ReadCompressedDocumentFile()
    {
        var document = RequireDocument();
        if (!document.Saved)
        {
            throw new InvalidOperationException("Save the Word document before creating a managed backup.");
        }
        var path = document.FullName;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new InvalidOperationException("The current Word document does not have a readable DOCX file.");
        }

        var bytes = File.ReadAllBytes(path);
        string digest;
        using (var hash = System.Security.Cryptography.SHA256.Create())
        {
            // `BitConverter` produces dash-separated uppercase pairs. Stripping the dashes and
            // lowercasing gives 64 lowercase hex characters.
            digest = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
        }

        return new
        {
            base64 = Convert.ToBase64String(bytes),
            sha256 = digest,
            size = bytes.Length
        };
    }

    /// <summary>
    /// Any stored value other than `footnote` or `endnote`, including a missing variable, reads as
    /// `inline`.
    /// </summary>
    public object ReadCitationRenderModeSetting()
    {
        if (!TryGetActiveDocument(out var document) || document is null)
        {
            return new { value = "inline", hasDocument = false };
        }

        var value = ReadDocumentVariable(document, CitationRenderModeVariable);
        if (value != "footnote" && value != "endnote")
        {
            value = "inline";
        }

        return new { value };
    }

    /// <summary>
    /// Only the three known modes are stored. Anything else throws before the variable is touched.
    /// </summary>
    public object SaveCitationRenderModeSetting(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        var value = RequiredString(parameters, "value", maxLength: 40);
        if (value != "inline" && value != "footnote" && value != "endnote")
        {
            throw new InvalidOperationException("Unsupported citation render mode setting.");
        }
        WriteDocumentVariable(document, CitationRenderModeVariable, value);

        return new { saved = true, value, documentSaved = document.Saved };
    }

    /// <summary>
    /// Anything other than exactly `merged`, including a missing variable, reads as `separate`.
    /// </summary>
    public object ReadCitationNoteGroupingSetting()
    {
        if (!TryGetActiveDocument(out var document) || document is null)
        {
            return new { value = "separate", hasDocument = false };
        }

        var value = ReadDocumentVariable(document, CitationNoteGroupingVariable);
        if (value != "merged")
        {
            value = "separate";
        }

        return new { value };
    }

    public object SaveCitationNoteGroupingSetting(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        var value = RequiredString(parameters, "value", maxLength: 40);
        if (value != "separate" && value != "merged")
        {
            throw new InvalidOperationException("Unsupported citation note grouping setting.");
        }
        WriteDocumentVariable(document, CitationNoteGroupingVariable, value);

        return new { saved = true, value, documentSaved = document.Saved };
    }

    /// <summary>
    /// Returns the raw stored string, or an empty string when the variable is missing. Unlike the
    /// settings readers, it throws when no document is open.
    /// </summary>
    public object ReadCitationRecoveryJournal()
    {
        var document = RequireDocument();
        return new { value = ReadDocumentVariable(document, CitationRecoveryJournalVariable) };
    }

    /// <summary>
    /// The value is optional, so an omitted or blank value stores an empty string. Input is limited
    /// to 32000 characters after trimming.
    /// </summary>
    public object SaveCitationRecoveryJournal(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        var value = OptionalString(parameters, "value", 32000);
        WriteDocumentVariable(document, CitationRecoveryJournalVariable, value);

        return new { saved = true, documentSaved = document.Saved };
    }

    /// <summary>
    /// Rewrites the text of existing anchors from a batch. For each entry the render mode comes
    /// from the control's current story, not from the caller, and that mode decides which rendered
    /// text is used. Tags with no control are counted as `missing` instead of failing. For example,
    /// three entries with one absent tag return `updated = 2, missing = 1`.
    /// </summary>
    public object SyncCitationControls(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        var markerFormat = OptionalString(parameters, "markerFormat", 40);
        if (markerFormat != string.Empty && markerFormat != "normal" && markerFormat != "superscript")
        {
            throw new InvalidOperationException("Unsupported inline citation marker format.");
        }
        var anchors = RequiredObjectArray(parameters, "anchors");
        var updated = 0;
        var missing = 0;

        foreach (var value in anchors)
        {
            // Every array element must be a string-keyed dictionary. Any other shape aborts the
            // batch at that element.
            var anchor = value as Dictionary<string, object?>;
            if (anchor is null)
            {
                throw new InvalidOperationException("Citation synchronization received an invalid anchor.");
            }

            var wordAnchorTag = RequiredCitationAnchorTag(anchor);
            // Both camelCase and snake_case keys are accepted, with camelCase checked first.
            var renderedCitationText = OptionalString(anchor, "renderedCitationText", 4000);
            if (renderedCitationText == string.Empty)
            {
                renderedCitationText = OptionalString(anchor, "rendered_citation_text", 4000);
            }
            var renderedFootnoteText = OptionalString(anchor, "renderedFootnoteText", 20000);
            if (renderedFootnoteText == string.Empty)
            {
                renderedFootnoteText = OptionalString(anchor, "rendered_footnote_text", 20000);
            }
            var matching = CitationControlsByTag(document, wordAnchorTag);
            if (matching.Count > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected; no synchronization was performed.");
            }
            if (matching.Count == 0)
            {
                missing++;
                continue;
            }

            var range = matching[0].Range;
            var renderMode = RenderModeForControl(matching[0]);
            // Same choice as in `InsertCitationText`: inline takes the citation text, and notes
            // take the footnote text or fall back to the citation text.
            var effectiveText = renderMode == "inline"
                ? renderedCitationText
                : (renderedFootnoteText != string.Empty ? renderedFootnoteText : renderedCitationText);
            if (effectiveText == string.Empty)
            {
                throw new InvalidOperationException("Citation synchronization is missing rendered text.");
            }
            range.Text = effectiveText;
            if (renderMode == "inline")
            {
                ApplyMarkerFormat(range, markerFormat);
            }
            updated++;
        }

        return new { updated, missing };
    }

    /// <summary>
    /// Moves the Word selection only and needs no write gate. Note anchors select their reference
    /// mark in the body, and inline anchors select the control itself.
    /// </summary>
    public object SelectCitationAnchor(Dictionary<string, object?> parameters)
    {
        var wordAnchorTag = RequiredCitationAnchorTag(parameters);
        var document = RequireDocument();
        var matching = CitationControlsByTag(document, wordAnchorTag);
        if (matching.Count > 1)
        {
            throw new InvalidOperationException("Duplicate Word citation anchors were detected.");
        }

        if (matching.Count == 0)
        {
            return new { selected = false, wordAnchorTag };
        }

        var referenceRange = ReferenceRangeForControl(document, matching[0]);
        if (referenceRange != null)
        {
            referenceRange.Select();
        }
        else
        {
            matching[0].Range.Select();
        }
        return new { selected = true, wordAnchorTag };
    }

    /// <summary>
    /// Moves an anchor between inline, footnote and endnote placement while keeping its tag and
    /// body position. If the mode does not change, only the text is rewritten. Leaving inline, the
    /// inline control is deleted first and restored on failure. Leaving a note, the replacement is
    /// inserted under a temporary tag before the old note is removed, so the real tag is never held
    /// by two controls at once.
    /// </summary>
    public object ConvertCitationAnchor(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        var wordAnchorTag = RequiredCitationAnchorTag(parameters);
        var targetRenderMode = RequiredString(parameters, "targetRenderMode", maxLength: 40);
        if (targetRenderMode != "inline" && targetRenderMode != "footnote" && targetRenderMode != "endnote")
        {
            throw new InvalidOperationException("Unsupported target citation render mode.");
        }
        var renderedCitationText = OptionalString(parameters, "renderedCitationText", 4000);
        var renderedFootnoteText = OptionalString(parameters, "renderedFootnoteText", 20000);
        // The text is resolved for the target mode, not the source mode, so converting to a note
        // uses the footnote text when one is given.
        var effectiveText = targetRenderMode == "inline"
            ? renderedCitationText
            : (renderedFootnoteText != string.Empty ? renderedFootnoteText : renderedCitationText);
        if (effectiveText == string.Empty)
        {
            throw new InvalidOperationException("Missing converted citation text.");
        }
        var markerFormat = OptionalString(parameters, "markerFormat", 40);

        var matching = CitationControlsByTag(document, wordAnchorTag);
        // Unlike insert, both zero and multiple matches are errors, because conversion needs a
        // known source.
        if (matching.Count != 1)
        {
            throw new InvalidOperationException("Conversion requires exactly one existing Word citation anchor.");
        }

        var old = matching[0];
        var sourceRenderMode = RenderModeForControl(old);
        // The position is captured before any deletion. For a note this is its reference mark in
        // the body, which is where the replacement is inserted.
        var position = DocumentPositionForControl(document, old);
        if (sourceRenderMode == targetRenderMode)
        {
            old.Range.Text = effectiveText;
            if (targetRenderMode == "inline")
            {
                ApplyMarkerFormat(old.Range, markerFormat);
            }
        }
        else if (sourceRenderMode == "inline")
        {
            // Store the inline marker text before creating the native note. If
            // note creation fails, the original inline anchor is restored.
            var oldInlineText = old.Range.Text;
            // The inline content is removed before the note is added, so the note is created at
            // the freed position without the old marker text next to it.
            DeleteManagedAnchor(document, old);
            try
            {
                InsertNoteAtPosition(document, position, effectiveText, wordAnchorTag, targetRenderMode);
            }
            catch
            {
                // The restored inline anchor gets its old text back, but its formatting comes from
                // this call's `markerFormat`.
                InsertInlineAtPosition(document, position, oldInlineText, wordAnchorTag, markerFormat);
                throw;
            }
        }
        else
        {
            // Word does not provide an atomic note replacement or note conversion
            // primitive. Create the new semantic control first, then remove exactly
            // the verified old control. A unique replacement tag avoids controlling
            // an unrelated inserted anchor if note insertion fails midway.
            var replacementTag = wordAnchorTag + ":conversion:" + Guid.NewGuid().ToString("N");
            // Kept outside the try block so the catch can decide whether to re-tag or remove a
            // half-created replacement.
            Word.ContentControl? replacement = null;
            // Records whether the source deletion finished, used as a fallback when the
            // post-failure lookup itself throws.
            var sourceDeleted = false;
            try
            {
                replacement = targetRenderMode == "inline"
                    ? InsertInlineAtPosition(document, position, effectiveText, replacementTag, markerFormat)
                    : InsertNoteAtPosition(document, position, effectiveText, replacementTag, targetRenderMode);
                DeleteManagedAnchor(document, old);
                sourceDeleted = true;
                // Re-tagging only after the old control is gone keeps tag lookups unique at every
                // step. The temporary tag fails the anchor regex, so scans ignore the replacement
                // until this line runs.
                replacement.Tag = wordAnchorTag;
                replacement.Title = "IxreLin Citation Anchor";
            }
            catch
            {
                var sourceStillPresent = false;
                try
                {
                    // Looks the source up again instead of trusting the flag, because a failure
                    // may happen after Word has already removed the note.
                    sourceStillPresent = CitationControlsByTag(document, wordAnchorTag).Count > 0;
                }
                catch
                {
                    sourceStillPresent = !sourceDeleted;
                }

                // If the source is gone, the replacement is the only surviving anchor and takes
                // the real tag even though an exception occurred. If the source is still there,
                // the replacement is removed instead.
                if ((!sourceStillPresent || sourceDeleted) && replacement is not null)
                {
                    // The source anchor is gone, so the replacement takes over its tag.
                    try
                    {
                        replacement.Tag = wordAnchorTag;
                    }
                    catch
                    {
                    }
                }
                else if (replacement is not null)
                {
                    // Word may already have inserted a note even if version-specific
                    // Content Control insertion throws. Removing only the temporary
                    // replacement restores the original semantic anchor instead of
                    // leaving an endnote that looks converted but not anchored.
                    try
                    {
                        DeleteManagedAnchor(document, replacement);
                    }
                    catch
                    {
                        // If this best-effort removal fails, leave a uniquely tagged
                        // temporary control rather than overwriting the source anchor.
                    }
                }

                // The original exception is always rethrown after cleanup, so callers see the
                // conversion fail even when the document was left consistent.
                throw;
            }
        }
        // `converted` is false when the source and target modes were the same. `insertionPosition`
        // is the position captured before conversion.
        return new
        {
            converted = sourceRenderMode != targetRenderMode,
            sourceRenderMode,
            targetRenderMode,
            wordAnchorTag,
            insertionPosition = position
        };
    }

    /// <summary>
    /// Searches `document.ContentControls` by exact tag. `found` is true even when duplicates
    /// exist, and `duplicateCount` says how many extra blocks there are.
    /// </summary>
    public object FindBibliographyBlock()
    {
        var matching = ContentControlsByExactTag(RequireDocument(), BibliographyTag);
        return new
        {
            found = matching.Count > 0,
            blockId = BibliographyTag,
            duplicateCount = Math.Max(0, matching.Count - 1)
        };
    }

    /// <summary>
    /// Keeps a single references block. The first existing block is rewritten, and any further
    /// blocks with the same tag are deleted afterwards. When none exists, a new one is created at a
    /// collapsed cursor in an empty paragraph. The first paragraph of the text is treated as the
    /// heading, and each later paragraph as one entry.
    /// </summary>
    public object CreateOrReplaceBibliographyBlock(Dictionary<string, object?> parameters)
    {
        EnsureCoreWriteEnabled();

        var document = RequireWritableDocument();
        // The text is trimmed, then each run of line breaks becomes one Word paragraph mark. For
        // example, `Refs\n\nA\r\nB` becomes `Refs\rA\rB`, with no empty paragraphs between
        // entries.
        var text = Regex.Replace(RequiredString(parameters, "bibliographyBlockText", fallbackName: "text", maxLength: 200000).Trim(), "\\r?\\n+", "\r");
        var existing = ContentControlsByExactTag(document, BibliographyTag);
        var entryFormats = OptionalBibliographyEntryFormats(parameters);
        Word.ContentControl control;
        var created = existing.Count == 0;

        if (created)
        {
            var selection = RequireSelectionRange();
            // First creation refuses a non-collapsed selection, so no selected body text is ever
            // swallowed into the new control.
            if (selection.Start != selection.End)
            {
                throw new InvalidOperationException(
                    "首次生成参考文献表时，请取消正文选区并将光标放在空白段落中。"
                );
            }

            var paragraph = selection.Paragraphs[1].Range;
            // The cursor's paragraph must be empty after normalizing and trimming, so the block
            // never lands in the middle of existing text.
            if (NormalizeText(paragraph.Text).Trim() != string.Empty)
            {
                throw new InvalidOperationException(
                    "首次生成参考文献表时，请将光标放在目标位置的空白段落中。"
                );
            }

            var insertion = document.Range(selection.Start, selection.Start);
            control = document.ContentControls.Add(
                Word.WdContentControlType.wdContentControlRichText,
                insertion
            );
            control.Tag = BibliographyTag;
            control.Title = "IxreLin References";
            control.Appearance = Word.WdContentControlAppearance.wdContentControlBoundingBox;
        }
        else
        {
            control = existing[0];
        }

        // The order matters. `FormatBibliography` resets bold and italic on entries, so the
        // emphasis fragments must be applied after it or they would be cleared.
        control.Range.Text = text;
        FormatBibliography(control.Range);
        ApplyBibliographyCslEmphasis(control.Range, entryFormats);

        var duplicatesRemoved = 0;
        // Starts at 1 because index 0 is the block that was just rewritten. `Delete(true)` removes
        // each extra block together with its contents.
        for (var i = 1; i < existing.Count; i++)
        {
            existing[i].Delete(true);
            duplicatesRemoved++;
        }

        return new
        {
            created,
            updated = !created,
            duplicateBlocksRemoved = duplicatesRemoved,
            blockId = BibliographyTag
        };
    }

    /// <summary>
    /// Removes every block with the references tag, contents included. When none exist it reports
    /// `deleted = false` and `deletedCount = 0` without throwing.
    /// </summary>
    public object DeleteBibliographyBlock()
    {
        EnsureCoreWriteEnabled();

        var existing = ContentControlsByExactTag(RequireWritableDocument(), BibliographyTag);
        foreach (var control in existing)
        {
            control.Delete(true);
        }

        return new
        {
            deleted = existing.Count > 0,
            deletedCount = existing.Count,
            blockId = BibliographyTag
        };
    }

    /// <summary>
    /// Collects the distinct session segments of all anchor tags. No anchors gives `found = false`,
    /// one segment is returned, and more than one throws. For example, anchors tagged with `s1` and
    /// `s2` are treated as a conflict.
    /// </summary>
    public object ReadDocumentSessionIdFromAnchors()
    {
        var document = RequireDocument();
        var ids = new HashSet<string>(StringComparer.Ordinal);

        foreach (Word.ContentControl control in AllCitationContentControls(document))
        {
            var sessionId = SessionIdFromCitationAnchorTag(control.Tag);
            if (sessionId != string.Empty)
            {
                ids.Add(sessionId);
            }
        }

        if (ids.Count > 1)
        {
            throw new InvalidOperationException("The document contains IxreLin anchors from multiple sessions.");
        }

        var documentSessionId = string.Empty;
        // The set holds at most one element here, so this loop just takes it.
        foreach (var id in ids)
        {
            documentSessionId = id;
        }

        return new
        {
            found = documentSessionId != string.Empty,
            documentSessionId
        };
    }

    /// <summary>
    /// Produces `vsto_` followed by 32 hex digits, 37 characters in all, using only characters the
    /// anchor tag's middle segment allows.
    /// </summary>
    public string NewAnchorClientId()
    {
        return "vsto_" + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Checks `Documents.Count` before reading `ActiveDocument`, because Word has no active
    /// document to return when none are open.
    /// </summary>
    private bool TryGetActiveDocument(out Word.Document? document)
    {
        document = null;
        if (application.Documents.Count == 0)
        {
            return false;
        }

        document = application.ActiveDocument;
        return document is not null;
    }

    private Word.Document RequireDocument()
    {
        if (!TryGetActiveDocument(out var document) || document is null)
        {
            throw new InvalidOperationException("No active Word document is available.");
        }

        return document;
    }

    /// <summary>
    /// Rejects both read-only documents and any kind of protection, so every write path fails
    /// before it changes anything.
    /// </summary>
    private Word.Document RequireWritableDocument()
    {
        var document = RequireDocument();
        if (document.ReadOnly)
        {
            throw new InvalidOperationException("The active Word document is read-only.");
        }

        if (document.ProtectionType != Word.WdProtectionType.wdNoProtection)
        {
            throw new InvalidOperationException("The active Word document is protected.");
        }

        return document;
    }

    /// <summary>
    /// Returns the current selection's range, which may be collapsed or lie in any story.
    /// </summary>
    private Word.Range RequireSelectionRange()
    {
        var selection = application.Selection;
        if (selection is null || selection.Range is null)
        {
            throw new InvalidOperationException("No active Word selection is available.");
        }

        return selection.Range;
    }

    private void EnsureCoreWriteEnabled()
    {
        if (!coreWriteEnabled)
        {
            throw new InvalidOperationException("IxreLin VSTO core write is disabled.");
        }
    }

    /// <summary>
    /// Accepts `wordAnchorTag` or the fallback `anchorId`, at most 180 characters, and then
    /// requires the full anchor pattern.
    /// </summary>
    private static string RequiredCitationAnchorTag(Dictionary<string, object?> parameters)
    {
        var value = RequiredString(parameters, "wordAnchorTag", fallbackName: "anchorId", maxLength: 180);
        if (!IsCitationAnchorTag(value))
        {
            throw new InvalidOperationException("The Word anchor tag is not a valid IxreLin citation anchor.");
        }

        return value;
    }

    /// <summary>
    /// The fallback key is read only when the primary value is absent, null or blank after
    /// trimming. The error message names only the primary key.
    /// </summary>
    private static string RequiredString(
        Dictionary<string, object?> parameters,
        string name,
        string? fallbackName = null,
        int maxLength = 1000)
    {
        var value = OptionalString(parameters, name, maxLength);
        if (value == string.Empty && !string.IsNullOrWhiteSpace(fallbackName))
        {
            value = OptionalString(parameters, fallbackName!, maxLength);
        }

        if (value == string.Empty)
        {
            throw new InvalidOperationException($"Missing required bridge parameter: {name}");
        }

        return value;
    }

    /// <summary>
    /// Missing keys and null values both become an empty string. Values are converted with
    /// `Convert.ToString` and trimmed before the length check, so `"  inline "` becomes `inline`
    /// and surrounding spaces never count toward `maxLength`.
    /// </summary>
    private static string OptionalString(Dictionary<string, object?>? parameters, string name, int maxLength)
    {
        if (parameters is null || !parameters.TryGetValue(name, out var value) || value is null)
        {
            return string.Empty;
        }

        var text = Convert.ToString(value)?.Trim() ?? string.Empty;
        if (text.Length > maxLength)
        {
            throw new InvalidOperationException($"Bridge parameter is too long: {name}");
        }

        return text;
    }

    /// <summary>
    /// Only a nested `Dictionary&lt;string, object?&gt;` is accepted. Any other value type counts
    /// as missing.
    /// </summary>
    private static Dictionary<string, object?> RequiredDictionary(Dictionary<string, object?>? parameters, string name)
    {
        if (parameters is not null
            && parameters.TryGetValue(name, out var value)
            && value is Dictionary<string, object?> dictionary)
        {
            return dictionary;
        }
        throw new InvalidOperationException($"Missing required bridge object parameter: {name}");
    }

    /// <summary>
    /// Every field is required, and the five id fields are limited to 180 characters. The digest
    /// must be 64 hex characters.
    /// </summary>
    private static void WriteDocumentIdentityV2(
        Word.Document document,
        Dictionary<string, object?> identity)
    {
        WriteDocumentVariable(
            document,
            DocumentIdentityManagedIdVariable,
            RequiredString(identity, "managed_document_id", maxLength: 180));
        WriteDocumentVariable(
            document,
            DocumentIdentityBranchIdVariable,
            RequiredString(identity, "managed_document_branch_id", maxLength: 180));
        WriteDocumentVariable(
            document,
            DocumentIdentityWordSessionIdVariable,
            RequiredString(identity, "word_session_id", maxLength: 180));
        WriteDocumentVariable(
            document,
            DocumentIdentityVersionIdVariable,
            RequiredString(identity, "version_id", maxLength: 180));
        WriteDocumentVariable(
            document,
            DocumentIdentityRegistryRevisionIdVariable,
            RequiredString(identity, "registry_revision_id", maxLength: 180));
        // The digest is lowercased before validation, so uppercase hex is accepted and always
        // stored in lowercase.
        var bindingDigest = RequiredString(identity, "binding_digest", maxLength: 64).ToLowerInvariant();
        if (!Regex.IsMatch(bindingDigest, "^[0-9a-f]{64}$"))
        {
            throw new InvalidOperationException("The Word V2 identity binding digest is invalid.");
        }
        WriteDocumentVariable(document, DocumentIdentityBindingDigestVariable, bindingDigest);
    }

    /// <summary>
    /// Missing or null means "not given" and returns null. Any value that `Convert.ToInt32` cannot
    /// turn into an `int`, including out-of-range numbers, becomes a bridge error, as does a
    /// negative result.
    /// </summary>
    private static int? OptionalNonnegativeInt(Dictionary<string, object?>? parameters, string name)
    {
        if (parameters is null || !parameters.TryGetValue(name, out var value) || value is null)
        {
            return null;
        }

        int parsed;
        try
        {
            parsed = Convert.ToInt32(value);
        }
        catch (Exception)
        {
            throw new InvalidOperationException($"Bridge parameter is not an integer: {name}");
        }
        if (parsed < 0)
        {
            throw new InvalidOperationException($"Bridge parameter must be nonnegative: {name}");
        }

        return parsed;
    }

    /// <summary>
    /// The cheap prefix test runs before the regex, and blank or null tags are rejected without
    /// touching either.
    /// </summary>
    private static bool IsCitationAnchorTag(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value!.StartsWith(CitationAnchorPrefix, StringComparison.Ordinal)
            && CitationAnchorTagPattern.IsMatch(value);
    }

    /// <summary>
    /// Returns the middle segment of a valid anchor tag, for example `abc_1` from
    /// `citation-agent:abc_1:anchor_12`. Invalid tags give an empty string. Because the segment
    /// cannot contain a colon, the last `:anchor_` is the only one.
    /// </summary>
    private static string SessionIdFromCitationAnchorTag(string? value)
    {
        if (!IsCitationAnchorTag(value))
        {
            return string.Empty;
        }

        var suffixStart = value!.LastIndexOf(":anchor_", StringComparison.Ordinal);
        if (suffixStart <= CitationAnchorPrefix.Length)
        {
            return string.Empty;
        }

        return value.Substring(
            CitationAnchorPrefix.Length,
            suffixStart - CitationAnchorPrefix.Length
        );
    }

    /// <summary>
    /// Uses ordinal equality over the filtered anchor list, so tags that differ only in case are
    /// distinct.
    /// </summary>
    private static List<Word.ContentControl> CitationControlsByTag(Word.Document document, string wordAnchorTag)
    {
        var result = new List<Word.ContentControl>();
        foreach (Word.ContentControl control in AllCitationContentControls(document))
        {
            if (string.Equals(control.Tag, wordAnchorTag, StringComparison.Ordinal))
            {
                result.Add(control);
            }
        }

        return result;
    }

    /// <summary>
    /// Scans body content controls, then the controls inside each footnote, then those inside each
    /// endnote, and keeps only valid anchor tags. Callers that pick the first match rely on this
    /// order.
    /// </summary>
    private static List<Word.ContentControl> AllCitationContentControls(Word.Document document)
    {
        var result = new List<Word.ContentControl>();
        foreach (Word.ContentControl control in document.ContentControls)
        {
            if (IsCitationAnchorTag(control.Tag))
            {
                result.Add(control);
            }
        }

        foreach (Word.Footnote footnote in document.Footnotes)
        {
            foreach (Word.ContentControl control in footnote.Range.ContentControls)
            {
                if (IsCitationAnchorTag(control.Tag))
                {
                    result.Add(control);
                }
            }
        }

        foreach (Word.Endnote endnote in document.Endnotes)
        {
            foreach (Word.ContentControl control in endnote.Range.ContentControls)
            {
                if (IsCitationAnchorTag(control.Tag))
                {
                    result.Add(control);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The mode is derived only from the story that holds the control. Any story other than
    /// footnotes or endnotes counts as inline.
    /// </summary>
    private static string RenderModeForControl(Word.ContentControl control)
    {
        var storyType = control.Range.StoryType;
        if (storyType == Word.WdStoryType.wdFootnotesStory)
        {
            return "footnote";
        }
        if (storyType == Word.WdStoryType.wdEndnotesStory)
        {
            return "endnote";
        }
        return "inline";
    }

    /// <summary>
    /// Clamps the selection end to lie between the content start and one before the content end,
    /// keeping insertion before the final paragraph mark. For example, body 0 to 50 with the
    /// selection end at 50 gives 49.
    /// </summary>
    private static int SelectionInsertionPosition(Word.Document document, Word.Range selection)
    {
        var content = document.Content;
        var maxPosition = Math.Max(content.Start, content.End - 1);
        return Math.Min(Math.Max(selection.End, content.Start), maxPosition);
    }

    /// <summary>
    /// Inserts the text at a clamped position, formats it as a marker, and wraps exactly that text
    /// in a tagged rich-text control. The new control is returned so conversion can re-tag or
    /// remove it.
    /// </summary>
    private static Word.ContentControl InsertInlineAtPosition(
        Word.Document document,
        int position,
        string text,
        string wordAnchorTag,
        string markerFormat)
    {
        var content = document.Content;
        var maxPosition = Math.Max(content.Start, content.End - 1);
        var start = Math.Min(Math.Max(position, content.Start), maxPosition);
        var insertionRange = document.Range(start, start);
        insertionRange.Text = text;
        // After text is assigned to a collapsed range, the range is set to span `start` to `start
        // + text.Length`, so the control covers exactly the inserted marker.
        insertionRange.SetRange(start, start + text.Length);
        ApplyMarkerFormat(insertionRange, markerFormat);

        var control = document.ContentControls.Add(
            Word.WdContentControlType.wdContentControlRichText,
            insertionRange
        );
        control.Tag = wordAnchorTag;
        control.Title = "IxreLin Citation Anchor";
        control.Appearance = Word.WdContentControlAppearance.wdContentControlBoundingBox;
        return control;
    }

    /// <summary>
    /// Creates a native footnote or endnote at the clamped body position, with `text` as the note
    /// content. The tagged control wraps the note's text in the note story, not the reference mark,
    /// which is why `RenderModeForControl` later reports the note mode.
    /// </summary>
    private static Word.ContentControl InsertNoteAtPosition(
        Word.Document document,
        int position,
        string text,
        string wordAnchorTag,
        string renderMode)
    {
        var content = document.Content;
        var maxPosition = Math.Max(content.Start, content.End - 1);
        var start = Math.Min(Math.Max(position, content.Start), maxPosition);
        var insertionRange = document.Range(start, start);
        Word.Range noteReference;
        if (renderMode == "footnote")
        {
            // `Type.Missing` for the reference argument lets Word number the note mark
            // automatically.
            noteReference = document.Footnotes.Add(insertionRange, Type.Missing, text).Range;
        }
        else
        {
            noteReference = document.Endnotes.Add(insertionRange, Type.Missing, text).Range;
        }

        var control = noteReference.ContentControls.Add(
            Word.WdContentControlType.wdContentControlRichText,
            noteReference
        );
        control.Tag = wordAnchorTag;
        control.Title = "IxreLin Citation Anchor";
        control.Appearance = Word.WdContentControlAppearance.wdContentControlBoundingBox;
        return control;
    }

    /// <summary>
    /// Finds the note whose text range overlaps the control and returns that note's reference mark
    /// in the body. It returns null for inline controls or when no note overlaps.
    /// </summary>
    private static Word.Range? ReferenceRangeForControl(Word.Document document, Word.ContentControl control)
    {
        var range = control.Range;
        if (range.StoryType == Word.WdStoryType.wdFootnotesStory)
        {
            foreach (Word.Footnote footnote in document.Footnotes)
            {
                if (RangesOverlap(range, footnote.Range))
                {
                    return footnote.Reference;
                }
            }
        }
        if (range.StoryType == Word.WdStoryType.wdEndnotesStory)
        {
            foreach (Word.Endnote endnote in document.Endnotes)
            {
                if (RangesOverlap(range, endnote.Range))
                {
                    return endnote.Reference;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// For note anchors this is the reference mark's body position, and for inline anchors the
    /// control's own start. This is what puts both kinds on one reading-order scale.
    /// </summary>
    private static int DocumentPositionForControl(Word.Document document, Word.ContentControl control)
    {
        var referenceRange = ReferenceRangeForControl(document, control);
        return referenceRange?.Start ?? control.Range.Start;
    }

    /// <summary>
    /// A note anchor is removed by deleting its whole note, which removes the reference mark and
    /// text together. Inline anchors, or note controls that overlap no note, are removed with their
    /// contents through `Delete(true)`.
    /// </summary>
    private static void DeleteManagedAnchor(Word.Document document, Word.ContentControl control)
    {
        var range = control.Range;
        if (range.StoryType == Word.WdStoryType.wdFootnotesStory)
        {
            foreach (Word.Footnote footnote in document.Footnotes)
            {
                if (RangesOverlap(range, footnote.Range))
                {
                    footnote.Delete();
                    return;
                }
            }
        }
        if (range.StoryType == Word.WdStoryType.wdEndnotesStory)
        {
            foreach (Word.Endnote endnote in document.Endnotes)
            {
                if (RangesOverlap(range, endnote.Range))
                {
                    endnote.Delete();
                    return;
                }
            }
        }

        control.Delete(true);
    }

    /// <summary>
    /// The bounds are inclusive, so ranges that merely touch count as overlapping. For example, 10
    /// to 20 and 20 to 30 overlap. Ranges in different stories never overlap.
    /// </summary>
    private static bool RangesOverlap(Word.Range left, Word.Range right)
    {
        return left.StoryType == right.StoryType
            && left.Start <= right.End
            && left.End >= right.Start;
    }

    /// <summary>
    /// Scans the variables by exact ordinal name. A missing variable, or a null value, reads as an
    /// empty string.
    /// </summary>
    private static string ReadDocumentVariable(Word.Document document, string name)
    {
        foreach (Word.Variable variable in document.Variables)
        {
            if (string.Equals(variable.Name, name, StringComparison.Ordinal))
            {
                return variable.Value ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Updates the variable in place when the name exists and adds it otherwise, so repeated saves
    /// never create a second variable with the same name.
    /// </summary>
    private static void WriteDocumentVariable(Word.Document document, string name, string value)
    {
        foreach (Word.Variable variable in document.Variables)
        {
            if (string.Equals(variable.Name, name, StringComparison.Ordinal))
            {
                variable.Value = value ?? string.Empty;
                return;
            }
        }

        document.Variables.Add(name, value ?? string.Empty);
    }

    /// <summary>
    /// Exact ordinal tag match over the document's content control collection, with no
    /// anchor-pattern filtering.
    /// </summary>
    private static List<Word.ContentControl> ContentControlsByExactTag(Word.Document document, string tag)
    {
        var result = new List<Word.ContentControl>();
        foreach (Word.ContentControl control in document.ContentControls)
        {
            if (string.Equals(control.Tag, tag, StringComparison.Ordinal))
            {
                result.Add(control);
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts either an `object[]` or an `ArrayList`. A missing or null value and any other type
    /// are distinct errors.
    /// </summary>
    private static object[] RequiredObjectArray(Dictionary<string, object?>? parameters, string name)
    {
        if (parameters is null
            || !parameters.TryGetValue(name, out var value)
            || value is null)
        {
            throw new InvalidOperationException($"Missing required bridge array parameter: {name}");
        }

        if (value is object[] typed)
        {
            return typed;
        }

        if (value is System.Collections.ArrayList list)
        {
            return list.ToArray();
        }

        throw new InvalidOperationException($"Bridge parameter is not an array: {name}");
    }

    /// <summary>
    /// Paragraph 0 is the heading: no indent and bold. Every later paragraph gets the hanging
    /// indent with bold and italic cleared. All paragraphs are left-aligned with no extra spacing
    /// and 12-point line spacing.
    /// </summary>
    private static void FormatBibliography(Word.Range range)
    {
        var paragraphIndex = 0;
        foreach (Word.Paragraph paragraph in range.Paragraphs)
        {
            paragraph.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
            paragraph.SpaceBefore = 0;
            paragraph.SpaceAfter = 0;
            paragraph.LineSpacing = BibliographyLineSpacingPoints;

            if (paragraphIndex == 0)
            {
                paragraph.LeftIndent = 0;
                paragraph.FirstLineIndent = 0;
                paragraph.Range.Font.Bold = 1;
            }
            else
            {
                paragraph.LeftIndent = BibliographyHangingIndentPoints;
                paragraph.FirstLineIndent = -BibliographyHangingIndentPoints;
                paragraph.Range.Font.Bold = 0;
                paragraph.Range.Font.Italic = 0;
            }

            paragraphIndex++;
        }
    }

    /// <summary>
    /// Emphasis for one bibliography entry, given as literal text fragments to find and style.
    /// </summary>
    private sealed class BibliographyEntryFormat
    {
        internal List<string> ItalicFragments { get; } = [];
        internal List<string> BoldFragments { get; } = [];
    }

    /// <summary>
    /// A missing or non-array value gives an empty list. Non-dictionary items still add an empty
    /// format, so the list index stays aligned with the entry paragraphs.
    /// </summary>
    private static List<BibliographyEntryFormat> OptionalBibliographyEntryFormats(
        Dictionary<string, object?>? parameters)
    {
        var result = new List<BibliographyEntryFormat>();
        if (parameters is null
            || !parameters.TryGetValue("bibliographyEntryFormats", out var value)
            || value is null)
        {
            return result;
        }

        var items = value as object[] ?? (value as System.Collections.ArrayList)?.ToArray();
        if (items is null)
        {
            return result;
        }

        foreach (var item in items)
        {
            var format = new BibliographyEntryFormat();
            if (item is Dictionary<string, object?> values)
            {
                AddBibliographyFragments(values, "italic_fragments", format.ItalicFragments);
                AddBibliographyFragments(values, "bold_fragments", format.BoldFragments);
            }
            result.Add(format);
        }

        return result;
    }

    /// <summary>
    /// Adds each fragment converted to a string, skipping empty ones, any longer than 180
    /// characters, and exact duplicates already in the list.
    /// </summary>
    private static void AddBibliographyFragments(
        Dictionary<string, object?> values,
        string key,
        List<string> target)
    {
        if (!values.TryGetValue(key, out var value) || value is null)
        {
            return;
        }

        var items = value as object[] ?? (value as System.Collections.ArrayList)?.ToArray();
        if (items is null)
        {
            return;
        }

        foreach (var item in items)
        {
            var text = Convert.ToString(item) ?? string.Empty;
            if (text.Length > 0 && text.Length <= 180 && !target.Contains(text, StringComparer.Ordinal))
            {
                target.Add(text);
            }
        }
    }

    /// <summary>
    /// Entry format `i` applies to paragraph `i + 1`, because paragraph 0 is the heading. For
    /// example, two formats style paragraphs 1 and 2, and a third entry paragraph gets none.
    /// </summary>
    private static void ApplyBibliographyCslEmphasis(
        Word.Range range,
        List<BibliographyEntryFormat>? entryFormats)
    {
        if (entryFormats is null || entryFormats.Count == 0)
        {
            return;
        }

        var paragraphIndex = 0;
        foreach (Word.Paragraph paragraph in range.Paragraphs)
        {
            if (paragraphIndex > 0 && paragraphIndex - 1 < entryFormats.Count)
            {
                ApplyBibliographyFragments(
                    paragraph.Range,
                    entryFormats[paragraphIndex - 1].ItalicFragments,
                    italic: true
                );
                ApplyBibliographyFragments(
                    paragraph.Range,
                    entryFormats[paragraphIndex - 1].BoldFragments,
                    italic: false
                );
            }
            paragraphIndex++;
        }
    }

    /// <summary>
    /// Searches a copy of the paragraph range with its end pulled back by one, so the paragraph
    /// mark is excluded. Only the first occurrence of each fragment in the paragraph is styled. A
    /// failure on one fragment skips it and moves on to the next.
    /// </summary>
    private static void ApplyBibliographyFragments(
        Word.Range paragraphRange,
        List<string> fragments,
        bool italic)
    {
        foreach (var fragment in fragments)
        {
            try
            {
                var search = paragraphRange.Duplicate;
                search.End = Math.Max(search.Start, search.End - 1);
                var find = search.Find;
                find.ClearFormatting();
                find.Text = fragment;
                find.Forward = true;
                find.Wrap = Word.WdFindWrap.wdFindStop;
                find.Format = false;

                // When `Execute` succeeds, Word moves the searched range onto the match, so the
                // font change below touches only the found text.
                var found = find.Execute();
                if (!found)
                {
                    continue;
                }

                if (italic)
                {
                    search.Font.Italic = 1;
                }
                else
                {
                    search.Font.Bold = 1;
                }
            }
            catch
            {
                // Ignore a desktop Find edge case without failing the verified reference write.
            }
        }
    }

    /// <summary>
    /// Always unhides the marker. Only `superscript` raises it, so an empty value and `normal` both
    /// clear superscript.
    /// </summary>
    private static void ApplyMarkerFormat(Word.Range range, string markerFormat)
    {
        range.Font.Hidden = 0;
        range.Font.Superscript = markerFormat == "superscript" ? 1 : 0;
    }

    private static string NormalizeText(string? value)
    {
        // Turns Word's table end-of-cell sequence `\r\a` into a plain paragraph mark, then strips
        // trailing marks. For example, `Hello\r` becomes `Hello`.
        return (value ?? string.Empty).Replace("\r\a", "\r").TrimEnd('\r', '\a');
    }

    /// <summary>
    /// Lists every body paragraph with its text and local style name. Outline levels 1 to 9 are
    /// headings, and other levels, such as body text, give `is_heading = false` with a null level.
    /// </summary>
    private static Dictionary<string, object?> BuildDocumentContext(Word.Document document)
    {
        var paragraphs = new List<object?>();
        foreach (Word.Paragraph paragraph in document.Paragraphs)
        {
            var range = paragraph.Range;
            // `style` and `style_builtin` both carry the localized style name.
            var style = (range.Style as Word.Style)?.NameLocal ?? string.Empty;
            var outlineLevel = Convert.ToInt32(paragraph.OutlineLevel);
            var isHeading = outlineLevel >= 1 && outlineLevel <= 9;

            paragraphs.Add(new Dictionary<string, object?>
            {
                ["text"] = NormalizeText(range.Text),
                ["style"] = style,
                ["style_builtin"] = style,
                ["is_heading"] = isHeading,
                ["heading_level"] = isHeading ? (object)outlineLevel : null
            });
        }

        return new Dictionary<string, object?>
        {
            ["paragraphs"] = paragraphs
        };
    }

    /// <summary>
    /// Returns the zero-based index of the first body paragraph that starts at `paragraphStart` or
    /// fully contains the given span. It returns -1 when none does.
    /// </summary>
    private static int FindParagraphIndex(Word.Document document, int paragraphStart, int paragraphEnd)
    {
        var index = 0;
        foreach (Word.Paragraph paragraph in document.Paragraphs)
        {
            var range = paragraph.Range;
            if (range.Start == paragraphStart || (paragraphStart >= range.Start && paragraphEnd <= range.End))
            {
                return index;
            }

            index++;
        }

        return -1;
    }
}
