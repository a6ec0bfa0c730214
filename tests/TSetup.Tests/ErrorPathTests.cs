/*
 * Each test writes a script, runs TSetup to its end through TSetupFolder, then compares the Result
 * text logged for each command, in script order.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace TSetup.Tests
{
	/// <summary>
	/// The errors that TSetup's commands check themselves end up as the command's Result.
	/// </summary>
	public class ErrorPathTests
	{
		/// <summary>
		/// Uses a fresh folder per call and reads the log before the folder is deleted on dispose.
		/// A logged command with no Result element yields null.
		/// </summary>
		static string[] Results(string commands)
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				folder.WriteScript("TSetup.0409.xml", commands);
				folder.Run();

				return folder.Log().ConvertAll(TSetupFolder.Result).ToArray();
			}
		}

		[Fact]
		public void MissingParametersAreReported()
		{
			Assert.Equal(new string[] {"missing text attribute", "Missing TimeMS parameter.", "Error--no file name"},
				Results("<DisplayMessage/><Delay/><Process><Arguments>x</Arguments></Process>"));
		}

		[Fact]
		public void UnknownOrUnpairedSpecialFoldersAreReported()
		{
			// The first name refers to a special folder that does not exist; the second opens a %
			// without closing it.
			string[] results = Results(@"<DirectoryMake><Name>%NoSuchFolder%\x</Name></DirectoryMake>
				<FileDelete><Name>%Personal\x</Name></FileDelete>");

			// Only checks that the folder's name appears in the message, not the exact text.
			Assert.Contains("NoSuchFolder", results[0]);
			Assert.Equal("Invalid substitution string format.", results[1]);
		}

		[Fact]
		public void RegistryKeysWithoutAValidHiveAreRefused()
		{
			// Four commands each get the same refusal: three name an unknown hive, and one gives a
			// bare hive name with no subkey after it.
			string[] results = Results(@"<RegCreateKey><Keyname>HKEY_NOWHERE\Software</Keyname></RegCreateKey>
				<RegDeleteKey><Keyname>HKEY_CURRENT_USER</Keyname></RegDeleteKey>
				<RegSetValue><Keyname>HKEY_NOWHERE\Software</Keyname><Valuename>v</Valuename><Value>x</Value></RegSetValue>
				<RegDeleteValue><Keyname>HKEY_NOWHERE\Software</Keyname><Valuename>v</Valuename></RegDeleteValue>");

			Assert.Equal(new string[] {"Error-Invalid registry hive.", "Error-Invalid registry hive.", "Error-Invalid registry hive.", "Error-Invalid registry hive."},
				results);
		}

		[Fact]
		public void FileSetAttributesRefusesMissingFilesAndFolders()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				// The first command names a file that is not there; the second names the test
				// folder itself, which is a directory and gets a different message.
				folder.WriteScript("TSetup.0409.xml",
					"<FileSetAttributes><Name>" + folder.Child("missing.txt") + "</Name><Attributes>1</Attributes></FileSetAttributes>\n"
					+ "<FileSetAttributes><Name>" + folder.Path + "</Name><Attributes>1</Attributes></FileSetAttributes>");
				folder.Run();

				List<XmlElement> log = folder.Log();
				Assert.Equal("File not found", TSetupFolder.Result(log[0]));
				Assert.Equal("Can't set directory attributes", TSetupFolder.Result(log[1]));
			}
		}
	}
}
