using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace TSetup.Tests
{
	/// <summary>
	/// A folder of its own holding TSetup as it is built, so that a test starts it as a user does:
	/// a script beside TSetup.exe, then TSetup.log.xml read back.
	/// </summary>
	public class TSetupFolder : IDisposable
	{
		public readonly string Path;
		public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();

		public TSetupFolder(bool withSchema = true)
		{
			Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TSetupTest" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path);

			foreach (string name in new string[] {"TSetup.exe", "TSetupXMLClassCE.dll", "libcoredll.so", "TSetup.xsd"})
			{
				if (withSchema || name != "TSetup.xsd")
					File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Child(name));
			}
		}

		public string Child(string name)
		{
			return System.IO.Path.Combine(Path, name);
		}

		public void WriteScript(string fileName, string commands, string setup = "")
		{
			File.WriteAllText(Child(fileName), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<TSetup>" + setup
				+ "<CommandList>\n" + commands + "\n</CommandList></TSetup>\n");
		}

		public Process Start()
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "TSetup.exe");
			info.WorkingDirectory = Path;
			info.UseShellExecute = false;
			info.RedirectStandardError = true;
			info.EnvironmentVariables["MONO_IOMAP"] = "all";

			foreach (KeyValuePair<string, string> pair in Variables)
				info.EnvironmentVariables[pair.Key] = pair.Value;

			return Process.Start(info);
		}

		/// <summary>
		/// Runs TSetup to its end and returns the lines that the coredll stand-in wrote to standard
		/// error.
		/// </summary>
		public string[] Run()
		{
			using (Process process = Start())
			{
				Task<string> errors = process.StandardError.ReadToEndAsync();

				if (!process.WaitForExit(60000))
				{
					process.Kill();
					Assert.Fail("TSetup did not end");
				}

				Assert.True(process.ExitCode == 0, errors.Result);
				return Array.FindAll(errors.Result.Split('\n'), line => line.StartsWith("coredll:"));
			}
		}

		/// <summary>
		/// The commands of TSetup.log.xml, in order.
		/// </summary>
		public List<XmlElement> Log()
		{
			XmlDocument log = new XmlDocument();
			log.Load(Child("TSetup.log.xml"));

			List<XmlElement> commands = new List<XmlElement>();

			foreach (XmlNode node in log.DocumentElement["CommandList"].ChildNodes)
			{
				if (node is XmlElement)
					commands.Add((XmlElement)node);
			}

			return commands;
		}

		public static string Result(XmlElement command)
		{
			return command["Result"] == null ? null : command["Result"].InnerText;
		}

		public static bool Completed(XmlElement command)
		{
			return command["Completed"] != null && command["Completed"].InnerText == "true";
		}

		public void Dispose()
		{
			Directory.Delete(Path, true);
		}
	}
}
