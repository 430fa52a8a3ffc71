/*
 * Lists the read calls the bridge forwards to Word. BridgeDispatcher builds its method table from
 * this interface and the write interface together, so a method added here becomes callable from
 * the page by its name with a lowercase first letter. That name must not also appear in the write
 * interface.
 */
using System.Collections.Generic;

namespace IxreLin.WordHost.Bridge;

public interface IWordReadOnlyContext
{
    object Ready();
    object ReadSelection();
    string ReadSelectionText();
    object ReadSelectionSnapshot();
    object ReadCurrentParagraph();
    object ReadDocumentContext();
    object FindAnchor(Dictionary<string, object?> parameters);
    object ListAnchors(Dictionary<string, object?> parameters);
    object VerifyCitationAnchor(Dictionary<string, object?> parameters);
    object ReadSelectedAnchorTag();
    object SupportsWordNotes();
    object DetectCitationRenderMode(Dictionary<string, object?> parameters);
    object ReadDocumentLibraryBinding();
    object ReadDocumentIdentityV2();
    object ReadCompressedDocumentFile();
    object ReadCitationRenderModeSetting();
    object ReadCitationNoteGroupingSetting();
    object ReadCitationRecoveryJournal();
    object SelectCitationAnchor(Dictionary<string, object?> parameters);
    object FindBibliographyBlock();
    object ReadDocumentSessionIdFromAnchors();
    string NewAnchorClientId();
}
