// Stands in for Microsoft Word (Microsoft.Office.Interop.Word): the enumerations that the add-in uses,
// with Word's member names and values.
namespace Microsoft.Office.Interop.Word;

public enum WdStoryType
{
    wdMainTextStory = 1,
    wdFootnotesStory = 2,
    wdEndnotesStory = 3,
}

public enum WdContentControlType
{
    wdContentControlRichText = 0,
}

public enum WdContentControlAppearance
{
    wdContentControlBoundingBox = 0,
}

public enum WdProtectionType
{
    wdNoProtection = -1,
}

public enum WdParagraphAlignment
{
    wdAlignParagraphLeft = 0,
}

public enum WdFindWrap
{
    wdFindStop = 0,
}

public enum WdOutlineLevel
{
    wdOutlineLevelBodyText = 10,
}
