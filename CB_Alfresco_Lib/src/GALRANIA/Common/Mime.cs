using System.Collections.Generic;

namespace GALRANIA.Common
{
	/// <summary>
	/// The MIME type of a file extension (with its dot); unknown extensions are binary data.
	/// </summary>
	public static class Mime
	{
		/// <summary>
		/// Keys are lower case with the leading dot.
		/// </summary>
		private static readonly Dictionary<string, string> m_Types = new Dictionary<string, string>
		{
			{ ".pdf", "application/pdf" },
			{ ".tif", "image/tiff" },
			{ ".tiff", "image/tiff" },
			{ ".jpg", "image/jpeg" },
			{ ".jpeg", "image/jpeg" },
			{ ".png", "image/png" },
			{ ".bmp", "image/bmp" },
			{ ".gif", "image/gif" },
			{ ".txt", "text/plain" },
			{ ".xml", "text/xml" },
			{ ".htm", "text/html" },
			{ ".html", "text/html" },
			{ ".rtf", "application/rtf" },
			{ ".doc", "application/msword" },
			{ ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
			{ ".zip", "application/zip" }
		};

		public static string Type(string extension)
		{
			string type;
			// Lowercased, so ".PDF" matches ".pdf". "pdf" without the dot falls back to
			// octet-stream.
			return m_Types.TryGetValue(extension.ToLowerInvariant(), out type) ? type : "application/octet-stream";
		}
	}
}
