using System;
using System.IO;
using System.Text;

namespace GALRANIA.Common
{
	/// <summary>
	/// Writes settings as text, one value a line, flushed to the stream at once; the caller's stream
	/// stays open on dispose. Lines end in CR LF on every platform, as FromClipboard expects.
	/// </summary>
	public class Serializer : IDisposable
	{
		private readonly StreamWriter m_Writer;

		public Serializer(Stream output)
		{
			m_Writer = new StreamWriter(output, new UTF8Encoding(false), 1024, true) { AutoFlush = true, NewLine = "\r\n" };
		}

		public void Write(int value)
		{
			m_Writer.WriteLine(value);
		}

		public void Write(bool value)
		{
			m_Writer.WriteLine(value);
		}

		public void Write(Guid value)
		{
			m_Writer.WriteLine(value);
		}

		public void Write(string value)
		{
			m_Writer.WriteLine(value);
		}

		public void Write(string[] values)
		{
			Write(values.Length);
			foreach (var value in values)
			{
				Write(value);
			}
		}

		// the password is kept out of plain sight, not encrypted
		public void WritePassword(string password)
		{
			Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(password)));
		}

		public void Dispose()
		{
			m_Writer.Dispose();
		}
	}
}
