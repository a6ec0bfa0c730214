/*
 * Each test writes a script, and sometimes a log, files or environment variables, into a fresh
 * TSetupFolder. It then starts TSetup and checks what was left behind: TSetup.log.xml, the file
 * system, the registry, or the coredll: lines on standard error. Tests that must catch TSetup
 * still running call Start and wait with a timeout instead of using Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace TSetup.Tests
{
	/// <summary>
	/// Each of TSetup's jobs, tried by starting TSetup beside a script and reading what it left.
	/// </summary>
	public class TSetupTests
	{
		/// <summary>
		/// A created folder is the plainest visible sign that a command actually ran, so most tests
		/// use this DirectoryMake line.
		/// </summary>
		static string Dir(TSetupFolder folder, string name)
		{
			return "<DirectoryMake><Name>" + folder.Child(name) + "</Name></DirectoryMake>\n";
		}

		[Fact]
		public void ScriptRunsAndEachResultIsLogged()
		{
			// No TSetup.xsd beside it, so the unknown command is not refused before it runs.
			using (TSetupFolder folder = new TSetupFolder(false))
			{
				// Expected: the three known commands give Success, and the unknown one gives
				// "Unrecognized command". All four are still Completed, so an unknown command does
				// not stop the script.
				folder.WriteScript("TSetup.0409.xml",
					"<DisplayMessage><Text>Installing</Text></DisplayMessage>\n"
					+ "<Comment><Text>First step</Text></Comment>\n"
					+ Dir(folder, "made")
					+ "<NoSuchCommand/>");

				folder.Run();

				List<XmlElement> log = folder.Log();
				Assert.Equal(new string[] {"Success", "Success", "Success", "Unrecognized command"},
					log.ConvertAll(TSetupFolder.Result).ToArray());
				Assert.True(log.TrueForAll(TSetupFolder.Completed));
				Assert.True(Directory.Exists(folder.Child("made")));
			}
		}

		[Fact]
		public void ScriptOfTheSystemLanguageIsChosen()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				// HKEY_LOCAL_MACHINE is kept in a folder of this test's own.
				folder.Variables["MONO_REGISTRY_PATH"] = folder.Child("machine");
				// The first run only writes SysLang 1031 into the machine hive, which
				// MONO_REGISTRY_PATH keeps inside this test's folder.
				folder.WriteScript("TSetup.0409.xml",
					@"<RegSetValue><Keyname>HKEY_LOCAL_MACHINE\MUI</Keyname><Valuename>SysLang</Valuename><Value><DWord>1031</DWord></Value></RegSetValue>");
				folder.Run();
				Assert.Equal("Success", TSetupFolder.Result(folder.Log()[0]));

				// The log is deleted so the second run reads a script again instead of resuming
				// the first run's log.
				File.Delete(folder.Child("TSetup.log.xml"));
				// With SysLang at 1031, the 0407 script is picked over the 0409 one still beside
				// it; the german folder proves which one ran.
				folder.WriteScript("TSetup.0407.xml", Dir(folder, "german"));
				folder.Run();

				Assert.True(Directory.Exists(folder.Child("german")));
			}
		}

		[Fact]
		public void ResumeFromTheLogSkipsCompletedCommands()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				folder.WriteScript("TSetup.0409.xml", Dir(folder, "script"));
				// A log already present is run instead of the script. Its completed entry is
				// skipped, so "done" is never made, its open entry runs, and the script's command
				// never runs.
				folder.WriteScript("TSetup.log.xml",
					"<DirectoryMake><Name>" + folder.Child("done") + "</Name><Result>Success</Result><Completed>true</Completed></DirectoryMake>\n"
					+ Dir(folder, "left"));

				folder.Run();

				Assert.False(Directory.Exists(folder.Child("done")));
				Assert.True(Directory.Exists(folder.Child("left")));
				Assert.False(Directory.Exists(folder.Child("script")));
				Assert.True(folder.Log().TrueForAll(TSetupFolder.Completed));
			}
		}

		[Fact]
		public void WaitWhenDoneKeepsTSetupOpen()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				// The third argument lands before CommandList, as a setup parameter.
				folder.WriteScript("TSetup.0409.xml", Dir(folder, "made"), "<WaitWhenDone>true</WaitWhenDone>");

				using (Process process = folder.Start())
				{
					// Not exiting within 5 s is the pass. The kill keeps the test from hanging,
					// and the completed entry shows the log was written before the wait.
					bool ended = process.WaitForExit(5000);

					if (!ended)
						process.Kill();

					Assert.False(ended);
					Assert.True(TSetupFolder.Completed(folder.Log()[0]));
				}
			}
		}

		[Fact]
		public void SetupRunsOnlyWhenASkipIfNotExistEntryExists()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				// Written as on the device, with backslashes.
				string device = folder.Path.Replace('/', '\\');
				string missing = "<Value>" + device + "\\missing.txt</Value>";

				// With only a missing file listed, TSetup ends without running anything, so no log
				// is written.
				folder.WriteScript("TSetup.0409.xml", Dir(folder, "made"), "<SkipIfNotExist>" + missing + "</SkipIfNotExist>");
				folder.Run();
				Assert.False(File.Exists(folder.Child("TSetup.log.xml")));

				File.WriteAllText(folder.Child("present.txt"), "");
				// The second entry is a wildcard matching present.txt. One match among the entries
				// is enough for the command to run.
				folder.WriteScript("TSetup.0409.xml", Dir(folder, "made"),
					"<SkipIfNotExist>" + missing + "<Value>" + device + "\\pres*.txt</Value></SkipIfNotExist>");
				folder.Run();
				Assert.True(Directory.Exists(folder.Child("made")));
			}
		}

		[Fact]
		public void IncludeOfAFolderMergesItsScriptsInNameOrder()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				Directory.CreateDirectory(folder.Child("parts"));

				// The scripts are written in the order b, c, a, to show that file order does not
				// decide run order.
				foreach (string name in new string[] {"b", "c", "a"})
					folder.WriteScript(Path.Combine("parts", name + ".xml"), Dir(folder, name));

				folder.WriteScript("TSetup.0409.xml", "<Include><Name>" + folder.Child("parts") + "</Name></Include>\n" + Dir(folder, "last"));
				folder.Run();

				List<XmlElement> log = folder.Log();
				// The Include's own entry is logged first under its folder name. The included
				// commands follow sorted by file name, then the command after the Include.
				Assert.Equal(new string[] {"parts", "a", "b", "c", "last"},
					log.ConvertAll(c => Path.GetFileName(c["Name"].InnerText)).ToArray());
				Assert.True(Directory.Exists(folder.Child("c")));
			}
		}

		[Fact]
		public void DelayWaitsAndTimeStampMeasuresFromTheFirst()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				// Each TimeStamp's Time is measured from the first one.
				folder.WriteScript("TSetup.0409.xml", "<TimeStamp/><Delay><TimeMS>700</TimeMS></Delay><TimeStamp/>");
				folder.Run();

				List<XmlElement> log = folder.Log();
				// The first TimeStamp logs zero. The third entry must lie between 700 ms, the
				// Delay, and 5000 ms, which leaves room for a slow machine.
				Assert.Equal(TimeSpan.Zero, TimeSpan.Parse(log[0]["Time"].InnerText));
				Assert.InRange(TimeSpan.Parse(log[2]["Time"].InnerText).TotalMilliseconds, 700, 5000);
			}
		}

		[Fact]
		public void ProcessResultIsTheExitCodeInHexOrTimeout()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				Directory.CreateDirectory(folder.Child("work"));
				// The exit code 26 is logged in hex: 26 = 1×16 + 10, so "0x1A". sleep runs 3 s
				// against a 200 ms WaitTimeout, so the second command logs Timeout.
				folder.WriteScript("TSetup.0409.xml",
					"<Process><FileName>/bin/sh</FileName><Arguments>-c \"pwd > where.txt; exit 26\"</Arguments>"
					+ "<WorkingDirectory>" + folder.Child("work") + "</WorkingDirectory></Process>\n"
					+ "<Process><FileName>/bin/sleep</FileName><Arguments>3</Arguments><WaitTimeout>200</WaitTimeout></Process>");
				folder.Run();

				List<XmlElement> log = folder.Log();
				Assert.Equal("0x1A", TSetupFolder.Result(log[0]));
				// pwd writes the child's working directory, showing that WorkingDirectory was
				// applied.
				Assert.Equal(folder.Child("work"), File.ReadAllText(folder.Child("work/where.txt")).Trim());
				Assert.Equal("Timeout", TSetupFolder.Result(log[1]));
			}
		}

		[Fact]
		public void FileCommandsSubstituteSpecialFolders()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				// %Personal% is the home folder.
				folder.Variables["HOME"] = folder.Path;
				// HOME points at the test folder here so files under %Personal% land where the
				// test can see them.
				File.WriteAllText(folder.Child("source.txt"), "content");
				File.WriteAllText(folder.Child("old.txt"), "");
				// A doubled %% stands for one literal percent sign, so 50%%.txt becomes 50%.txt.
				folder.WriteScript("TSetup.0409.xml",
					@"<FileCopy><Source>%Personal%\source.txt</Source><Destination>%Personal%\50%%.txt</Destination></FileCopy>
					<FileSetAttributes><Name>%Personal%\50%%.txt</Name><Attributes>1</Attributes></FileSetAttributes>
					<FileDelete><Name>%Personal%\old.txt</Name></FileDelete>");
				folder.Run();

				Assert.True(folder.Log().TrueForAll(c => TSetupFolder.Result(c) == "Success"));
				Assert.Equal("content", File.ReadAllText(folder.Child("50%.txt")));
				Assert.Equal(FileAttributes.ReadOnly, File.GetAttributes(folder.Child("50%.txt")) & FileAttributes.ReadOnly);
				Assert.False(File.Exists(folder.Child("old.txt")));
			}
		}

		[Fact]
		public void DirectoryRemoveNeedsRecursiveForAFullFolder()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				string remove = "<DirectoryRemove><Name>" + folder.Child("tree") + "</Name>";
				// The first remove, without Recursive, must fail on a non-empty folder. The
				// second, with Recursive, removes the whole tree.
				folder.WriteScript("TSetup.0409.xml",
					Dir(folder, "tree/branch/leaf")
					+ remove + "</DirectoryRemove>\n"
					+ remove + "<Recursive>true</Recursive></DirectoryRemove>");
				folder.Run();

				List<XmlElement> log = folder.Log();
				Assert.Equal("Success", TSetupFolder.Result(log[0]));
				Assert.NotEqual("Success", TSetupFolder.Result(log[1]));
				Assert.Equal("Success", TSetupFolder.Result(log[2]));
				Assert.False(Directory.Exists(folder.Child("tree")));
			}
		}

		[Fact]
		public void RegistryCommandsWriteEachValueType()
		{
			// A random subkey keeps runs apart. The finally block deletes it even when an
			// assertion fails, with false so a missing key does not throw.
			string subKey = @"Software\TSetupTests\" + Guid.NewGuid().ToString("N");
			string key = @"HKEY_CURRENT_USER\" + subKey;

			try
			{
				using (TSetupFolder folder = new TSetupFolder())
				{
					folder.WriteScript("TSetup.0409.xml",
						"<RegCreateKey><Keyname>" + key + @"\Doomed\Deep</Keyname></RegCreateKey>
						<RegCreateKey><Keyname>" + key + @"\kept</Keyname></RegCreateKey>
						<RegSetValue><Keyname>" + key + @"</Keyname><Valuename>Text</Valuename><Value>plain</Value></RegSetValue>
						<RegSetValue><Keyname>" + key + @"</Keyname><Valuename>String</Valuename><Value><String>typed</String></Value></RegSetValue>
						<RegSetValue><Keyname>" + key + @"</Keyname><Valuename>DWord</Valuename><Value><DWord>4294967295</DWord></Value></RegSetValue>
						<RegSetValue><Keyname>" + key + @"</Keyname><Valuename>Binary</Valuename><Value><Binary><Value>1</Value><Value>255</Value></Binary></Value></RegSetValue>
						<RegSetValue><Keyname>" + key + @"</Keyname><Valuename>Multi</Valuename><Value><MultiString><Value>a</Value><Value>b</Value></MultiString></Value></RegSetValue>
						<RegSetValue><Keyname>" + key + @"</Keyname><Valuename>Gone</Valuename><Value>x</Value></RegSetValue>
						<RegDeleteValue><Keyname>" + key + @"</Keyname><Valuename>Gone</Valuename></RegDeleteValue>
						<RegDeleteKey><Keyname>" + key + @"\Doomed</Keyname><Recursive>true</Recursive></RegDeleteKey>");
					folder.Run();

					// Every one of the ten commands, including the deletes, must report Success.
					Assert.True(folder.Log().TrueForAll(c => TSetupFolder.Result(c) == "Success"));
				}

				using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(subKey))
				{
					Assert.Equal("plain", rk.GetValue("Text"));
					Assert.Equal("typed", rk.GetValue("String"));
					// 4294967295 is 0xFFFFFFFF, which a REG_DWORD read back as a signed int gives
					// as -1.
					Assert.Equal(-1, rk.GetValue("DWord"));
					Assert.Equal(new byte[] {1, 255}, (byte[])rk.GetValue("Binary"));
					Assert.Equal(new string[] {"a", "b"}, (string[])rk.GetValue("Multi"));
					Assert.Null(rk.GetValue("Gone"));
					// The recursive delete of Doomed also removed Deep, leaving only kept.
					Assert.Equal(new string[] {"kept"}, rk.GetSubKeyNames());
				}
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
			}
		}

		[Fact]
		public void CheckACWaitsOnBatteryUntilMains()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				string power = folder.Child("power");
				// TSetup reads the power state from the file named by COREDLL_POWER. While it
				// holds "0 15", CheckAC with RequireACLevel 20 keeps waiting: no exit within 3 s
				// and no "after" folder. Changing the first number to 1 lets it finish.
				File.WriteAllText(power, "0 15");
				folder.Variables["COREDLL_POWER"] = power;
				folder.WriteScript("TSetup.0409.xml", "<CheckAC><RequireACLevel>20</RequireACLevel></CheckAC>\n" + Dir(folder, "after"));

				using (Process process = folder.Start())
				{
					Assert.False(process.WaitForExit(3000));
					Assert.False(Directory.Exists(folder.Child("after")));

					File.WriteAllText(power, "1 15");
					Assert.True(process.WaitForExit(20000));
				}

				Assert.Equal("Success", TSetupFolder.Result(folder.Log()[0]));
				Assert.True(Directory.Exists(folder.Child("after")));
			}
		}

		[Fact]
		public void DisableOnKeyCapturesAndReleasesThePowerKey()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				folder.WriteScript("TSetup.0409.xml",
					"<DisableOnKey><Disable>true</Disable></DisableOnKey>\n<DisableOnKey><Disable>false</Disable></DisableOnKey>");

				// Run returns only the coredll: lines, so this checks that capture and release
				// happen in that order.
				Assert.Equal(new string[] {"coredll: power key captured", "coredll: power key released"}, folder.Run());
			}
		}

		[Fact]
		public void NoSaveLogKeepsLaterResultsOutOfTheLog()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				// "before" completes and is logged. "after" still runs and makes its folder, but
				// its entry gets no Result once NoSaveLog is on.
				folder.WriteScript("TSetup.0409.xml", Dir(folder, "before") + "<NoSaveLog>true</NoSaveLog>\n" + Dir(folder, "after"));
				folder.Run();

				List<XmlElement> log = folder.Log();
				Assert.True(TSetupFolder.Completed(log[0]));
				Assert.Null(TSetupFolder.Result(log[2]));
				Assert.True(Directory.Exists(folder.Child("after")));
			}
		}

		[Fact]
		public void ResetIfRequiredResetsAndTheNextStartResumes()
		{
			using (TSetupFolder folder = new TSetupFolder())
			{
				// The first ResetIfRequired finds nothing required. After SetResetRequired sets
				// true, the second one resets the device and completes, so "after" is not reached.
				folder.WriteScript("TSetup.0409.xml",
					"<ResetIfRequired/>\n<SetResetRequired><Value>true</Value></SetResetRequired>\n<ResetIfRequired/>\n" + Dir(folder, "after"));

				Assert.Contains("coredll: device resets", folder.Run());
				List<XmlElement> log = folder.Log();
				Assert.Equal("Not required", TSetupFolder.Result(log[0]));
				Assert.True(TSetupFolder.Completed(log[2]));
				Assert.False(Directory.Exists(folder.Child("after")));

				// Starting again resumes from the log without another reset and runs the remaining
				// command.
				Assert.DoesNotContain("coredll: device resets", folder.Run());
				Assert.True(Directory.Exists(folder.Child("after")));
			}
		}
	}
}
