// Stand-in for the capture host program's PDF exporter: writes a document's page images into a PDF,
// one page per image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Kofax.Eclipse.Base;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace KofaxExpress
{
  internal class PdfExporter : IExporter, IDocumentOutputConverter
  {
    public Guid Id => new Guid("2B1F36CB-D295-45c4-85CB-11D743DFDBE4");
    public string Name => "PDF";
    public string Description => "PDF of the page images";
    public string DefaultExtension => "pdf";
    public bool IsCustomizable => false;
    public void DeserializeSettings(Stream input) { }
    public void SerializeSettings(Stream output) { }
    public void Setup(IDictionary<string, string> releaseData) { }

    public void Convert(IDocument document, string outputFileName)
    {
      using (var pdf = new PdfDocument())
      {
        for (var number = 1; number <= document.PageCount; number++)
        {
          // Re-encoded as PNG first, so every format System.Drawing reads (TIFF, GIF too) is taken;
          // read through a stream, so that Mono's path mapping applies.
          var png = new MemoryStream();
          using (var file = File.OpenRead(document.GetPage(number).OutputFileName))
          using (var bitmap = new Bitmap(file))
            bitmap.Save(png, ImageFormat.Png);
          png.Position = 0;
          using (var image = XImage.FromStream(png))
          {
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(image.PointWidth);
            page.Height = XUnit.FromPoint(image.PointHeight);
            using (var graphics = XGraphics.FromPdfPage(page))
              graphics.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
          }
        }
        pdf.Save(outputFileName);
      }
    }
  }
}
