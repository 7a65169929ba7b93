using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using GALRANIA.Interfaces;

namespace GALRANIA.Common
{
	/// <summary>
	/// A document of an unactivated connector: each page image is copied to a temp file with a
	/// visible demo stamp across it, and the page is handed on with that file.
	/// </summary>
	public class StampedDocument : ICbDocument
	{
		private readonly ICbDocument m_Document;

		public StampedDocument(ICbDocument document)
		{
			m_Document = document;
		}

		public int Number { get { return m_Document.Number; } }
		public DateTime CreationDateTime { get { return m_Document.CreationDateTime; } }
		public int PageCount { get { return m_Document.PageCount; } }
		public int IndexDataCount { get { return m_Document.IndexDataCount; } }

		public Guid GetIndexDataId(int position)
		{
			return m_Document.GetIndexDataId(position);
		}

		public string GetIndexDataLabel(int position)
		{
			return m_Document.GetIndexDataLabel(position);
		}

		public string GetIndexDataValue(int position)
		{
			return m_Document.GetIndexDataValue(position);
		}

		public string GetIndexDataValue(string label)
		{
			return m_Document.GetIndexDataValue(label);
		}

		public ICbPage GetPage(int pageNumber)
		{
			var page = m_Document.GetPage(pageNumber);
			// Every GetPage call stamps again and writes a new temp file.
			return new StampedPage(page, Stamp(page.OutputFileName));
		}

		internal static string Stamp(string imageFileName)
		{
			// Keeps the source extension, matching the RawFormat the stamped image is saved in.
			var fileName = TempDirectory.NewShortFileName(Path.GetExtension(imageFileName));
			// streams, since the image library sees no MONO_IOMAP path mapping
			using (var input = File.OpenRead(imageFileName))
			using (var image = Image.FromStream(input))
			using (var bitmap = new Bitmap(image.Width, image.Height))
			using (var output = File.Create(fileName))
			{
				// The resolution is copied only when known, so the stamped page keeps its physical
				// size.
				if (0 < image.HorizontalResolution && 0 < image.VerticalResolution)
				{
					bitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);
				}
				using (var graphics = Graphics.FromImage(bitmap))
				using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, image.Width / 8), FontStyle.Bold, GraphicsUnit.Pixel))
				{
					graphics.DrawImage(image, 0, 0, image.Width, image.Height);
					var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
					graphics.DrawString("DEMO", font, Brushes.Red, new RectangleF(0, 0, image.Width, image.Height), format);
				}
				// Only the first frame of a multi-page image has been drawn, so only that one is
				// saved.
				bitmap.Save(output, image.RawFormat);
			}
			return fileName;
		}

		private class StampedPage : ICbPage
		{
			private readonly ICbPage m_Page;

			internal StampedPage(ICbPage page, string outputFileName)
			{
				m_Page = page;
				// Only the file is replaced; every other member passes through to the wrapped
				// page.
				OutputFileName = outputFileName;
			}

			/// <summary>
			/// Renumbering writes through to the wrapped page.
			/// </summary>
			public int Number { get { return m_Page.Number; } set { m_Page.Number = value; } }
			public int SheetNumber { get { return m_Page.SheetNumber; } }
			public string OutputFileName { get; }
			public DateTime CreationDateTime { get { return m_Page.CreationDateTime; } }
			public IDictionary<string, string> Properties { get { return m_Page.Properties; } }
		}
	}
}
