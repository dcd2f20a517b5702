/*
 * Reads a project's name, ground origin and seabed data directory from the project directory.
 * LoadFromDirectory takes the seabed directory from a user.config XML setting when that setting
 * names an existing directory, and otherwise falls back to the SeabedData subdirectory. The origin
 * comes from the Easting and Northing sections of the first .shprj file found, which
 * LoadProjectFile parses.
 */
using FenneMex.U;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace FenneMex.Foreshore
{
	public readonly struct ProjectSettings
	{
		private const string SEABED_SUBDIR = "SeabedData";
		private const string USER_CONFIG_FILENAME = "user.config";
		private const string XSystem_SeabedDataDirectory = "XSystem_SeabedDataDirectory";
		public readonly string Name;
		public readonly Point Origin;
		public readonly string SeabedPath;
		/// <summary>
		/// Splits a file into sections: a trimmed line such as [Northing] starts a section, and the
		/// following lines, joined by newlines, become its value. Lines before the first header are
		/// ignored, [] counts as content, and a repeated section name makes Add throw.
		/// </summary>
		private static Dictionary<string, string> LoadProjectFile(string filepath)
		{
			Dictionary<string, string> ret = new Dictionary<string, string>();
			string lastCategory = string.Empty;
			StringBuilder lastBuilder = new StringBuilder();
			string[] lines = File.ReadAllLines(filepath);
			foreach (string line0 in lines)
			{
				string line = line0.Trim();
				if (line.Length > 2 && line[0] == '[' && line[line.Length - 1] == ']')
				{
					if (!string.IsNullOrEmpty(lastCategory))
					{
						ret.Add(lastCategory, lastBuilder.ToString());
					}
					lastCategory = line.Substring(1, line.Length - 2);
					lastBuilder.Clear();
				}
				else if (!string.IsNullOrEmpty(lastCategory))
				{
					if (lastBuilder.Length > 0)
					{
						lastBuilder.AppendLine();
					}
					lastBuilder.Append(line);
				}
			}
			if (!string.IsNullOrEmpty(lastCategory))
			{
				ret.Add(lastCategory, lastBuilder.ToString());
			}
			return ret;
		}
		public ProjectSettings(string name, Point origin, string seabedPath)
		{
			Name = name;
			Origin = origin;
			SeabedPath = seabedPath;
		}
		public static ProjectSettings LoadFromDirectory(string dirpath)
		{
			string seabedPath = null;
			IEnumerable<string> filepaths = Directory.EnumerateFiles(dirpath);
			string filepathShprj = null;
			Dictionary<string,string> properties = null;
			string userConfigPath = Path.Combine(dirpath, USER_CONFIG_FILENAME);
			if(File.Exists(userConfigPath))
			{
				try
				{ 
					System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
					xml.XmlResolver = null;
					xml.Load(userConfigPath);
					System.Xml.XmlNodeList settings = xml.GetElementsByTagName("setting");
					foreach (System.Xml.XmlElement entry in settings)
					{
						string name = entry.GetAttribute("name");
						if (string.Equals(name, XSystem_SeabedDataDirectory, StringComparison.OrdinalIgnoreCase))
						{
							// A setting with no child node throws here; the catch below absorbs
							// this, so the default path is used.
							string rawValue = entry.ChildNodes[0].InnerText;
							if (!string.IsNullOrWhiteSpace(rawValue))
							{
								if (Directory.Exists(rawValue))
								{
									// Point to an existing absolute path.
									seabedPath = rawValue;
									break;
								}
								else
								{
									// Point to an existing relative path.
									string dirname = Path.GetFileName(rawValue);
									string usePath = Path.Combine(dirpath, dirname);
									if (Directory.Exists(usePath))
									{
										seabedPath = usePath;
										break;
									}
								}
							}
						}
					}
				} 
				catch(Exception)
				{
					// This is an optional block, because the raw exported directories will not have a user.config, but the application will only find the output .sbf after it has run once.
				}
			}
			foreach(string filepath in filepaths)
			{
				// The first .shprj file enumerated is used, and any others are ignored.
				if(filepath.EndsWith(".shprj",StringComparison.InvariantCultureIgnoreCase))
				{
					filepathShprj = filepath;
					properties = LoadProjectFile(filepath);
					break;
				}
			}
			if(properties==null)
			{
				throw new ApplicationException(FormattableString.Invariant($"Foreshore.Project: No project file in {dirpath}"));
			}
			// A missing Northing or Easting section throws from the dictionary indexer. Origin
			// stores Easting as X and Northing as Y.
			double northings = properties["Northing"].ParseFloat();
			double eastings = properties["Easting"].ParseFloat();
			Point origin = new Point(eastings, northings);
			return new ProjectSettings(Path.GetFileNameWithoutExtension(filepathShprj), origin,seabedPath??Path.Combine(dirpath,SEABED_SUBDIR));
		}
	}
}
