// Plays Word's part, which the VSTO runtime does in production: opens a document and shows the IxreLin task pane.
// Arguments: [text file] [selection start] [selection end].
using System;
using System.Windows.Forms;
using IxreLin.WordAddin.Beta.UI;
using Word = Microsoft.Office.Interop.Word;

namespace IxreLin.TaskPaneHost;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var application = new Word.Application();
        var document = args.Length > 0 ? application.Documents.Open(args[0]) : application.Documents.Add();
        if (args.Length > 2)
        {
            document.Range(int.Parse(args[1]), int.Parse(args[2])).Select();
        }

        var window = new Form { Text = document.Name + " - IxreLin", Width = 420, Height = 640 };
        window.Controls.Add(new IxreLinTaskPaneControl(application));
        Application.Run(window);
    }
}
