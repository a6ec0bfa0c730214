/*
 * Drives XMLSetupDocumentCE directly on files in a temporary folder of each test's own: Load,
 * walking commands with GetNextCommand, reading and setting parameters and elements, Save and
 * reload, and Include. GetNextCommand moves to the next command and returns its name, or null past
 * the last one. Command reads and writes apply to the command it last reached.
 */
using System;
using System.IO;
using TSetupXMLClassCE;
using Xunit;

namespace TSetup.Tests
{
	/// <summary>
	/// The library's own jobs through its public calls. TSetup.xsd lies beside the library here, so
	/// every load is checked against it.
	/// </summary>
	public class XMLSetupDocumentCETests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own folder; Dispose
		/// deletes it.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "TSetupLibraryTest" + Guid.NewGuid().ToString("N"));

		public XMLSetupDocumentCETests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		string Write(string name, string text)
		{
			string fileName = Path.Combine(folder, name);
			File.WriteAllText(fileName, text);
			return fileName;
		}

		/// <summary>
		/// Saves the document, loads the saved file and moves to its first command.
		/// </summary>
		XMLSetupDocumentCE SaveAndLoadAgain(XMLSetupDocumentCE document)
		{
			string saved = Path.Combine(folder, "saved.xml");
			Assert.True(document.Save(saved));

			XMLSetupDocumentCE reloaded = new XMLSetupDocumentCE();
			Assert.True(reloaded.Load(saved));
			Assert.Null(reloaded.ValidationErrors);
			// The reloaded document is left on its first command so callers can read it at once.
			reloaded.GetNextCommand();
			return reloaded;
		}

		[Fact]
		public void LoadWalkReadSetAndSave()
		{
			XMLSetupDocumentCE document = new XMLSetupDocumentCE();
			// The XML comment inside CommandList is not counted, so the first command is
			// DisplayMessage.
			Assert.True(document.Load(Write("script.xml", @"<TSetup><WaitWhenDone>true</WaitWhenDone><CommandList>
				<!-- not a command -->
				<DisplayMessage><Text>Hello</Text></DisplayMessage>
				<RegSetValue><Value><DWord>4294967295</DWord></Value></RegSetValue>
				<RegSetValue><Value><Binary><Value>1</Value><Value>255</Value></Binary></Value></RegSetValue>
				<RegSetValue><Value><MultiString><Value>a</Value><Value>b</Value></MultiString></Value></RegSetValue>
				<RegSetValue><Value><String>typed</String></Value></RegSetValue>
				</CommandList></TSetup>")));
			Assert.Null(document.ValidationErrors);
			Assert.Equal("true", document.GetSetupParameter("WaitWhenDone"));
			Assert.Null(document.GetSetupParameter("SkipIfNotExist"));

			Assert.Equal("DisplayMessage", document.GetNextCommand());
			Assert.Equal("Hello", document.GetCommandParameter("Text"));
			Assert.Null(document.GetCommandParameter("Name"));
			document.SetCommandElement("Result", "Success");

			Assert.Equal("RegSetValue", document.GetNextCommand());
			// A typed value comes back by its child element: DWord gives uint, Binary gives
			// byte[], MultiString gives string[].
			Assert.Equal(4294967295u, document.GetCommandElement("Value"));
			document.SetCommandElement("Value", 7u);
			Assert.Equal(7u, document.GetCommandElement("Value"));

			document.GetNextCommand();
			Assert.Equal(new byte[] {1, 255}, document.GetCommandElement("Value"));
			document.GetNextCommand();
			Assert.Equal(new string[] {"a", "b"}, document.GetCommandElement("Value"));
			document.GetNextCommand();
			// A String child is read as plain text through GetCommandParameter.
			Assert.Equal("typed", document.GetCommandParameter("Value"));
			// null once the last command has been passed.
			Assert.Null(document.GetNextCommand());

			XMLSetupDocumentCE reloaded = SaveAndLoadAgain(document);
			// The Result set on the first command survived Save; the reloaded document stands on
			// that command.
			Assert.Equal("Success", reloaded.GetCommandParameter("Result"));
			reloaded.GetNextCommand();
			Assert.Equal(7u, reloaded.GetCommandElement("Value"));
		}

		[Fact]
		public void SetCommandElementWritesAStringListThatReadsBack()
		{
			XMLSetupDocumentCE document = new XMLSetupDocumentCE();
			Assert.True(document.Load(Write("script.xml", "<TSetup><CommandList><RegSetValue/></CommandList></TSetup>")));
			document.GetNextCommand();

			string[] values = new string[] {"first", "second"};
			document.SetCommandElement("Value", values);
			Assert.Equal(values, document.GetCommandElement("Value"));

			Assert.Equal(values, SaveAndLoadAgain(document).GetCommandElement("Value"));
		}

		[Fact]
		public void UnknownCommandsAndParametersAreReportedWithTheirLines()
		{
			XMLSetupDocumentCE document = new XMLSetupDocumentCE();
			Assert.True(document.Load(Write("script.xml", "<TSetup><CommandList>\n<Delay><Wait>1</Wait></Delay>\n<Bogus/>\n</CommandList></TSetup>")));

			Assert.Equal(2, document.ValidationErrors.Count);
			Assert.StartsWith("Line:2 ", (string)document.ValidationErrors[0]);
			Assert.StartsWith("Line:3 ", (string)document.ValidationErrors[1]);
		}

		[Fact]
		public void LogWrittenByARunValidatesClean()
		{
			using (TSetupFolder setup = new TSetupFolder())
			{
				setup.WriteScript("part.xml", "<Comment><Text>included</Text></Comment>");
				setup.WriteScript("TSetup.0409.xml",
					"<Include><Name>" + setup.Child("part.xml") + "</Name></Include>\n"
					+ "<TimeStamp/><CheckAC/><DisableOnKey><Disable>false</Disable></DisableOnKey>\n"
					+ "<Process><FileName>/bin/true</FileName><WillReset>true</WillReset></Process>\n"
					+ "<SetResetRequired><Value>false</Value></SetResetRequired><ResetIfRequired/><NoSaveLog>false</NoSaveLog>");
				setup.Run();

				XMLSetupDocumentCE log = new XMLSetupDocumentCE();
				Assert.True(log.Load(setup.Child("TSetup.log.xml")));
				Assert.Null(log.ValidationErrors);
				// 9 entries: the Include, the included Comment, then the seven commands that
				// follow.
				Assert.Equal(9, setup.Log().Count);
			}
		}

		[Fact]
		public void BrokenScriptsFailToLoadOrInclude()
		{
			string broken = Write("broken.xml", "<TSetup><CommandList>");
			XMLSetupDocumentCE document = new XMLSetupDocumentCE();

			// Malformed XML gives false with an XmlException kept; <TSetup/> without a CommandList
			// also gives false.
			Assert.False(document.Load(broken));
			Assert.IsAssignableFrom<System.Xml.XmlException>(document.DocumentLoadException);
			Assert.False(document.Load(Write("empty.xml", "<TSetup/>")));

			Assert.True(document.Load(Write("script.xml", "<TSetup><CommandList><Include/><TimeStamp/></CommandList></TSetup>")));
			document.GetNextCommand();
			// Cleared so the NotNull below can only come from the failed Include. The walk is
			// unchanged afterwards, so the next command is TimeStamp.
			document.DocumentLoadException = null;
			Assert.False(document.Include(broken));
			Assert.NotNull(document.DocumentLoadException);
			Assert.Equal("TimeStamp", document.GetNextCommand());
		}
	}
}
