namespace GALRANIA.Common
{
	/// <summary>
	/// The export's temp folder: opened at the start of a release, its files numbered down from the
	/// number given, and removed with all its files on Close.
	/// </summary>
	public static class TempDirectory
	{
		private static string m_Directory;
		private static int m_FileNameNumber;

		public static void Open(string label, int number)
		{
			m_Directory = Utilities.GetSpecialName(Utilities.SpecialName.ExportTempDirectory, label);
			m_FileNameNumber = number;
		}

		public static string NewShortFileName(string extension)
		{
			return Utilities.GetTempFileName(m_Directory, ref m_FileNameNumber, extension);
		}

		public static void Close()
		{
			if (null != m_Directory)
			{
				Utilities.DeleteDirectory(m_Directory);
			}
			m_Directory = null;
		}
	}
}
