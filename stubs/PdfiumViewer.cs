// Stand-in for the PdfiumViewer package, which is not served here and needs the Windows pdfium.dll.
// It holds only what PrintResults uses: the PdfViewer control with its Document property, and
// PdfDocument.Load(Stream). The viewer shows the document's size in bytes; it renders no pages.
using System.IO;
using System.Windows.Forms;

namespace PdfiumViewer
{
    public class PdfDocument
    {
        public byte[] Bytes { get; private set; }

        public static PdfDocument Load(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return new PdfDocument { Bytes = copy.ToArray() };
        }
    }

    public class PdfViewer : UserControl
    {
        private readonly Label label = new Label { Dock = DockStyle.Fill };
        private PdfDocument document;

        public PdfViewer()
        {
            Controls.Add(label);
        }

        public PdfDocument Document
        {
            get { return document; }
            set
            {
                document = value;
                label.Text = value == null ? string.Empty : "PDF document, " + value.Bytes.Length + " bytes";
            }
        }
    }
}
