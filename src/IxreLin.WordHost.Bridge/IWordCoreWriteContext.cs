/*
 * Lists the document-changing calls the bridge can forward, each under its name with a lowercase
 * first letter. BridgeDispatcher refuses all of them unless writing was enabled and the context
 * implements this interface as well. All take the request's params object except SaveWordDocument
 * and DeleteBibliographyBlock, which take none.
 */
using System.Collections.Generic;

namespace IxreLin.WordHost.Bridge;

public interface IWordCoreWriteContext
{
    object InsertCitationText(Dictionary<string, object?> parameters);
    object DeleteAnchor(Dictionary<string, object?> parameters);
    object SaveDocumentLibraryBinding(Dictionary<string, object?> parameters);
    object SaveWordDocument();
    object WriteDocumentIdentityV2UploadMarker(Dictionary<string, object?> parameters);
    object PersistDocumentIdentityV2(Dictionary<string, object?> parameters);
    object SaveCitationRenderModeSetting(Dictionary<string, object?> parameters);
    object SaveCitationNoteGroupingSetting(Dictionary<string, object?> parameters);
    object SaveCitationRecoveryJournal(Dictionary<string, object?> parameters);
    object SyncCitationControls(Dictionary<string, object?> parameters);
    object ConvertCitationAnchor(Dictionary<string, object?> parameters);
    object CreateOrReplaceBibliographyBlock(Dictionary<string, object?> parameters);
    object DeleteBibliographyBlock();
}
