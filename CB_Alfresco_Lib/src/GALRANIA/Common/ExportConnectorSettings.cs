using System;
using System.IO;

namespace GALRANIA.Common
{
	/// <summary>
	/// Licence data of one connector label: the ExpressId of this installation and the activation
	/// code the user typed, kept in the connector's data file. Activation codes are issued and
	/// checked by the vendor's licensing, which this project does not hold: none is ever accepted.
	/// </summary>
	public class ExportConnectorSettings
	{
		public static ExportConnectorSettings Instance { get; private set; }

		public readonly string Label;
		public readonly string ExpressId;
		public string ActivationCode = string.Empty;

		private ExportConnectorSettings(string label, string expressId)
		{
			Label = label;
			ExpressId = expressId;
		}

		public static void CreateInstance(string label, string serialNumber, string licenseLevel)
		{
			string expressId;
			try
			{
				expressId = Utilities.ExpressId(serialNumber, licenseLevel);
			}
			catch (Exception)
			{
				// a level without number, e.g. "Demo", has no ExpressId
				expressId = string.Empty;
			}
			Instance = new ExportConnectorSettings(label, expressId);
			try
			{
				using (var stream = File.OpenRead(FileName(label)))
				using (var reader = new Deserializer(stream))
				{
					reader.ReadString();
					Instance.ActivationCode = reader.ReadString();
				}
			}
			catch (Exception)
			{
				// no data file yet
			}
		}

		private static string FileName(string label)
		{
			return Utilities.GetSpecialName(Utilities.SpecialName.ConnectorDataFileName, label);
		}

		public void Save()
		{
			using (var stream = File.Create(FileName(Label)))
			using (var writer = new Serializer(stream))
			{
				writer.Write(ExpressId);
				writer.Write(ActivationCode);
			}
		}

		public bool CheckActivated()
		{
			return false;
		}

		/// <summary>
		/// Without an accepted activation there is no expiry date to pass.
		/// </summary>
		public bool IsExpired
		{
			get { return false; }
		}
	}
}
