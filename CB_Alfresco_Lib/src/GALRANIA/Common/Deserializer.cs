using System;
using System.IO;
using System.Text;

namespace GALRANIA.Common
{
	/// <summary>
	/// Reads what Serializer wrote; a read past the end or of a malformed value throws.
	/// </summary>
	public class Deserializer : IDisposable
	{
		private readonly StreamReader m_Reader;

		public Deserializer(Stream input)
		{
			// Same encoding as Serializer with detection off, so no BOM is expected. The caller's
			// stream stays open after dispose.
			m_Reader = new StreamReader(input, new UTF8Encoding(false), false, 1024, true);
		}

		public int ReadInt32()
		{
			return int.Parse(ReadString());
		}

		public bool ReadBoolean()
		{
			return bool.Parse(ReadString());
		}

		public Guid ReadGuid()
		{
			return new Guid(ReadString());
		}

		public string ReadString()
		{
			var line = m_Reader.ReadLine();
			if (line == null)
			{
				throw new EndOfStreamException();
			}
			return line;
		}

		public string[] ReadArrayString()
		{
			// The count line comes first. A negative count throws when the array is created.
			var values = new string[ReadInt32()];
			for (var i = 0; i < values.Length; i++)
			{
				values[i] = ReadString();
			}
			return values;
		}

		public string ReadPassword()
		{
			// Reverses WritePassword, which is plain Base64 of UTF-8.
			return Encoding.UTF8.GetString(Convert.FromBase64String(ReadString()));
		}

		public void Dispose()
		{
			m_Reader.Dispose();
		}
	}
}
