using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace item.ControllerDaemon
{
	/// <summary>
	/// The daemon's settings, kept as XML in config/ControllerDaemon.config.
	/// </summary>
	public class ControllerDaemonConfig
	{
		public int CommandServerPort = 3000;
		public int LogLevel = 1;
		public List<Login> Logins = new List<Login>();

		/// <summary>
		/// Reads the settings from the file, or returns the defaults where there is none.
		/// </summary>
		public static ControllerDaemonConfig DeserializeFromXML(string FilePath)
		{
			if (!File.Exists(FilePath))
				return new ControllerDaemonConfig();
			using (FileStream stream = File.OpenRead(FilePath))
			{
				return (ControllerDaemonConfig)new XmlSerializer(typeof(ControllerDaemonConfig)).Deserialize(stream);
			}
		}

		/// <summary>
		/// Writes the settings to the file, creating its folder.
		/// </summary>
		public void SerializeToXML(string FilePath)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
			using (FileStream stream = File.Create(FilePath))
			{
				new XmlSerializer(typeof(ControllerDaemonConfig)).Serialize(stream, this);
			}
		}
	}

	public class Login
	{
		public string User;
		public string Pass;
	}
}
