/*
 * Runs an XML setup script on a Windows CE device. init picks and loads the script and decides
 * whether it should run; Run then starts a worker thread that carries out its commands. The worker
 * makes two passes: the first expands Include commands, and the second runs each command not yet
 * marked Completed, writes a Result onto it and saves the document as TSetup.log.xml. Because init
 * prefers that log, a restarted run skips finished commands. Command handlers reach the UI only
 * through Invoke on the main form's delegates, and they share SetupDocument, xmlOutputFileName and
 * the flag fields.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using TSetupXMLClassCE;
using System.Runtime.InteropServices;

namespace TSetup
{
	public class ProcessCommands
	{
		/// <summary>
		/// Keeps the form so that every later UI update, including those from the worker thread,
		/// can be marshalled through its Invoke.
		/// </summary>
		public ProcessCommands(FormMain mainform)
		{
			theMainForm = mainform;
		}

		// CreateFile constants
		const uint GENERIC_READ = 0x80000000;
		const uint GENERIC_WRITE = 0x40000000;
		const uint FILE_SHARE_READ = 0x00000001;
		const uint FILE_SHARE_WRITE = 0x00000002;
		const uint FILE_SHARE_BOTH = (FILE_SHARE_READ|FILE_SHARE_WRITE);
		const uint OPEN_EXISTING = 0x00000003;
		const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

		[DllImport("coredll.dll")]
		private static extern uint CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, uint lpSecurityAttributes,
			uint dwCreationDisposition, uint dwFlagsAndAttributes, uint hTemplateFile );

		[DllImport("coredll.dll")]
		private static extern bool CloseHandle(uint hObject);

		[DllImport("coredll.dll")]
		private static extern bool DeviceIoControl(uint hDevice, uint dwIoControlCode,
			uint lpInBuffer, uint nInBufferSize,
			uint lpOutBuffer, uint nOutBufferSize,
			uint lpBytesReturned, uint lpOverlapped);

		/// <summary>
		/// Holds the handle opened by CaptureOnKey; unchecked((uint)-1) is 0xFFFFFFFF, which
		/// CreateFileW returns on failure, so the same value doubles as "no handle open".
		/// </summary>
		private uint hPWB1 = unchecked((uint)-1);

		/// <summary>
		/// Passing true opens the device once and sends it the control code; later true calls do
		/// nothing while the handle is open. Passing false closes the handle and resets it to the
		/// "none" value, so a later capture can reopen it.
		/// </summary>
		private void CaptureOnKey(bool capture)
		{
			if (capture)
			{
				if (hPWB1 == unchecked((uint)-1))
				{
					hPWB1 = CreateFileW("PWB1:", GENERIC_READ, FILE_SHARE_BOTH, 0, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, 0);
					if (hPWB1 != unchecked((uint)-1))
					{
						DeviceIoControl(hPWB1, 0xB3E80,
							0, 0,
							0, 0, 0, 0);
					}
				}
			}
			else
			{
				if (hPWB1 != unchecked((uint)-1))
				{
					CloseHandle(hPWB1);
					hPWB1 = unchecked((uint)-1);
				}

			}
		}

		[DllImport("coredll.dll", SetLastError = true)]
		public static extern uint SetSystemPowerState (uint psState, uint StateFlags, uint Options);

		const uint POWER_STATE_RESET = 0x00800000;

		FormMain theMainForm;
		XMLSetupDocumentCE SetupDocument;
		string xmlOutputFileName;

		/// <summary>
		/// Replaces each %Name% with the path of the Environment.SpecialFolder of that name,
		/// matched case-insensitively. Example: "%Programs%\App.exe" splits into "", "Programs" and
		/// "\App.exe"; odd-index parts are folder names, even-index parts are copied as is. An
		/// unknown name makes Enum.Parse throw, and callers store that message as the Result.
		/// </summary>
		public string SubstituteSpecialFolders(string s)
		{
			string[] sParts = s.Split('%');

			// Balanced percent signs always give an odd part count; for example "a%b" splits into
			// two parts, which means a '%' has no partner.
			if ((sParts.Length & 1) != 1)
			{
				//Even number of parts.  This means bad format
				throw new Exception("Invalid substitution string format.");
			}

			string newString;

			newString = sParts[0];

			for (int i = 1; i < sParts.Length; i += 2)
			{
				// An empty name comes from "%%" and yields one literal '%'; "50%%" splits into
				// "50", "" and "" and becomes "50%".
				if (sParts[i].Length == 0)
				{
					newString += '%';
					newString += sParts[i + 1];
				}
				else
				{
					Environment.SpecialFolder n = (Environment.SpecialFolder) Enum.Parse(typeof(Environment.SpecialFolder), sParts[i], true);

					newString += Environment.GetFolderPath(n);
					newString += sParts[i + 1];
				}
			}

			return(newString);
		}

		/// <summary>
		/// Returns true only when a script is loaded, was not aborted after validation, and passes
		/// the SkipIfNotExist test. A false return leaves SetupDocument null.
		/// </summary>
		public bool init()
		{
			// When the value is missing, Int32.MinValue is used, and GetValue gives null when the
			// MUI key itself is missing, so the same default stands in for it. The name then becomes
			// "TSetup.80000000.xml". That file is unlikely to exist, so the 0409 fallback is used.
			int result = (int)(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\MUI", "SysLang", Int32.MinValue) ?? Int32.MinValue);
			// Formats the language ID as at least four upper-case hex digits; for example 1033
			// becomes "409" and then "0409".
			string sysLang = System.Convert.ToString(result, 16).PadLeft(4, '0').ToUpper();


			string path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

			// When the executable sits in the root folder, GetDirectoryName gives "\"; clearing it
			// stops the names below from starting with a doubled backslash.
			if (path == "\\")
				path = "";

			xmlOutputFileName = path + "\\TSetup.log.xml";

			string fileName;

			// An existing log means an earlier run; loading it keeps its Completed flags, so that
			// run resumes where it stopped.
			if (File.Exists(xmlOutputFileName))
				fileName = xmlOutputFileName;
			else
			{
				fileName = path + "\\TSetup." + sysLang + ".xml";

				if (!File.Exists(fileName))
				{
					fileName = path + "\\TSetup.0409.xml";
				}
			}

			try
			{
				SetupDocument = new XMLSetupDocumentCE();
				
				// Load reports failure by returning false and setting DocumentLoadException, not
				// by throwing.
				if (!SetupDocument.Load(fileName))
				{
					ArrayList errorLines = new ArrayList();
					errorLines.Add(string.Format("Loading file: {0}", fileName));
					errorLines.Add(SetupDocument.DocumentLoadException.Message);
					theMainForm.Invoke(theMainForm.doDisplayErrorStrings, new object[] {errorLines});
					SetupDocument = null;
				}
				else
				{
					// Validation errors are shown to the user; only an Abort answer discards the
					// document, and any other answer runs it anyway.
					if (SetupDocument.ValidationErrors != null)
					{
						DialogResult r = (DialogResult)theMainForm.Invoke(theMainForm.doDisplayErrorStrings, new object[] {SetupDocument.ValidationErrors});

						if (r == System.Windows.Forms.DialogResult.Abort)
							SetupDocument = null;
					}
				}

			}
			catch (Exception e)
			{
				ArrayList errorLines = new ArrayList();
				errorLines.Add(string.Format("Loading file: {0}", fileName));
				errorLines.Add(e.Message);
				theMainForm.Invoke(theMainForm.doDisplayErrorStrings, new object[] {errorLines});
				SetupDocument = null;
			}

			if (SetupDocument != null)
			{
				// With a SkipIfNotExist section, the script runs only if some Value text names an
				// existing file, an existing directory, or a mask that matches files; otherwise
				// the document is dropped and init returns false.
				XmlNode skipNode = SetupDocument.GetSetupNode("SkipIfNotExist");

				if (skipNode != null && skipNode.HasChildNodes)
				{
					bool skipIt = true;

					foreach (XmlNode n in skipNode.ChildNodes)
					{
						if (n.NodeType == XmlNodeType.Element
							&& n.HasChildNodes
							&& n.Name == "Value")
						{
							foreach (XmlNode fileNameNode in n.ChildNodes)
							{
								if (fileNameNode.NodeType == XmlNodeType.Text)
								{
									// Only the first text child of each Value element is tested,
									// because both branches leave the inner loop.
									if (File.Exists(fileNameNode.InnerText)
										|| Directory.Exists(fileNameNode.InnerText))
									{
										skipIt = false;
										break;
									}
									else
									{
										// Splits the text into folder and mask; "\Windows\*.dll"
										// gives "\Windows" and "*.dll", and text with no backslash
										// is searched for in the root.
										int p = fileNameNode.InnerText.LastIndexOf('\\');
										string dir;
										string file;

										if (p == -1)
										{
											dir = "\\";
											file = fileNameNode.InnerText;
										}
										else
										{
											dir = fileNameNode.InnerText.Substring(0, p);
											file = fileNameNode.InnerText.Substring(p + 1);
										}

										if (Directory.Exists(dir))
										{
											string[] files = Directory.GetFiles(dir, file);

											if (files.Length > 0)
											{
												skipIt = false;
												break;
											}
										}

										break;
									}
								}
							}
						}
					}

					if (skipIt)
						SetupDocument = null;
				}
			}

			return SetupDocument != null;
		}

		/// <summary>
		/// Requires a prior init call; if init failed, the thread only releases the key and closes
		/// or waits.
		/// </summary>
		public void Run()
		{
			CommandThread = new Thread(new ThreadStart(ProcessCommandThread));

			CommandThread.Start();
		}

		/// <summary>
		/// Compares strings case-insensitively in reverse order, so that
		/// sorting with it puts files in descending order.
		/// </summary>
		public class myReverserComparer : IComparer
		{
			int IComparer.Compare(Object x, Object y) 
			{
				return((new CaseInsensitiveComparer()).Compare( y, x ));
			}
		}

		Thread CommandThread;
		/// <summary>
		/// Set by the NoSaveLog command; it stops the per-command saves and the final save, but not
		/// the save after the Include pass or the save in doResetDevice.
		/// </summary>
		bool noSaveLogFlag = false;

		/// <summary>
		/// Set by SetResetRequired and read by ResetIfRequired, so a reset can be requested early
		/// and carried out at one later point.
		/// </summary>
		private bool ResetRequired = false;

		private void ProcessCommandThread()
		{
			// Keeps the device awake for the whole run; doCheckAC turns this off only while it
			// waits.
			theMainForm.Invoke(theMainForm.doKeepAwake, new object[] {true});

			if (SetupDocument != null)
			{
				int progress = 0;
				string commandText;
				bool aborted = false;

				// The first pass expands Include commands and counts every command visited; that
				// count becomes the progress-bar maximum. An Include is marked Completed here, so
				// the second pass does not run it again.
				while ((commandText = SetupDocument.GetNextCommand()) != null
					&& !aborted)
				{
					if (commandText == "Include")
					{
						string completedValue = SetupDocument.GetCommandParameter("Completed");

						if (completedValue == null || Boolean.Parse(completedValue) == false)
						{
							if (!doInclude())
								aborted = true;

							SetupDocument.SetCommandElement("Completed", true.ToString().ToLower());
						}
					}

					progress++;
				}

				// noSaveLogFlag is still false at this point because NoSaveLog only acts in the
				// second pass, so the expanded document is always saved.
				SetupDocument.Save(xmlOutputFileName);

				theMainForm.Invoke(theMainForm.doSetProgressMaximum, new object[] {progress});

				progress = 0;
				// Rewinds the command cursor so the second pass starts from the first command
				// again.
				SetupDocument.ResetCommand();

				while ((commandText = SetupDocument.GetNextCommand()) != null
					&& !aborted)
				{
					string completedValue = SetupDocument.GetCommandParameter("Completed");

					if (completedValue == null || Boolean.Parse(completedValue) == false)
					{
						// CheckAC, DisableOnKey and NoSaveLog clear save, so they are never marked
						// Completed; a resumed run applies them again.
						bool save = true;

						if (commandText == "DisplayMessage")
						{
							DoDisplayMessage();
						}
						else if (commandText == "Process")
						{
							RunProcess();
						}
						else if (commandText == "Comment")
						{
							DoComment();
						}
						else if (commandText == "Delay")
						{
							DoDelay();
						}
						else if (commandText == "FileCopy")
						{
							doFileCopy();
						}
						else if (commandText == "FileDelete")
						{
							doFileDelete();
						}
						else if (commandText == "FileSetAttributes")
						{
							doFileSetAttributes();
						}
						else if (commandText == "DirectoryMake")
						{
							doDirectoryMake();
						}
						else if (commandText == "DirectoryRemove")
						{
							doDirectoryRemove();
						}
						else if (commandText == "RegCreateKey")
						{
							doRegCreateKey();
						}
						else if (commandText == "RegDeleteKey")
						{
							doRegDeleteKey();
						}
						else if (commandText == "RegSetValue")
						{
							doRegSetValue();
						}
						else if (commandText == "RegDeleteValue")
						{
							doRegDeleteValue();
						}
						else if (commandText == "CheckAC")
						{
							doCheckAC();
							save = false;
						}
						else if (commandText == "DisableOnKey")
						{
							doDisableOnKey();
							save = false;
						}
						else if (commandText == "NoSaveLog")
						{
							doSetSaveLogFlag();
							save = false;
						}
						else if (commandText == "SetResetRequired")
						{
							doSetResetRequired();
						}
						else if (commandText == "ResetIfRequired")
						{
							doResetDevice();
						}
						else if (commandText == "TimeStamp")
						{
							doTimeStamp();
						}
						else if (commandText != "Include")
						{
							SetupDocument.SetCommandElement("Result", "Unrecognized command");
						}

						if (save)
						{
							SetupDocument.SetCommandElement("Completed", true.ToString().ToLower());

							if (!noSaveLogFlag)
								SetupDocument.Save(xmlOutputFileName);

							theMainForm.Invoke(theMainForm.doVisibleMessageAndComment, new object[] {true});
						}
					}
					else
					{
						// Completed DisplayMessage and Comment commands are replayed, so on resume
						// the screen shows the text that was current at that point.
						if (commandText == "DisplayMessage")
						{
							DoDisplayMessage();
						}
						else if (commandText == "Comment")
						{
							DoComment();
						}
					}

					progress++;
					theMainForm.Invoke(theMainForm.doSetProgress, new object[] {progress});
				}

				theMainForm.Invoke(theMainForm.doVisibleMessageAndComment, new object[] {true});

				if (!noSaveLogFlag)
					SetupDocument.Save(xmlOutputFileName);
			}

			// Releases the captured key in every case. WaitWhenDone set to true leaves the main
			// menu enabled instead of closing the form.
			CaptureOnKey(false);
			theMainForm.Invoke(theMainForm.doKeepAwake, new object[] {false});
			string waitText = null;

			if (SetupDocument != null)
				waitText = SetupDocument.GetSetupParameter("WaitWhenDone");

			if (waitText != null && Boolean.Parse(waitText))
				theMainForm.Invoke(theMainForm.doEnableMenuMain);
			else
				theMainForm.Invoke(theMainForm.doClose);
		}

		private void DoDisplayMessage()
		{
			string result = "Success";
			string s = SetupDocument.GetCommandParameter("Text");

			if (s == null)
				result = "missing text attribute";
			else
				theMainForm.Invoke(theMainForm.doSetMessageText, new object[] {s});

			SetupDocument.SetCommandElement("Result", result);
		}

		private void DoComment()
		{
			string result = "Success";
			string s = SetupDocument.GetCommandParameter("Text");

			// A missing Text gives an empty string, which clears the comment area.
			if (s == null)
				s = "";	//Clear the comment text

			theMainForm.Invoke(theMainForm.doSetCommentText, new object[] {s});

			SetupDocument.SetCommandElement("Result", result);
		}

		private void DoDelay()
		{
			string result = "Success";
			string s = SetupDocument.GetCommandParameter("TimeMS");

			// Parse errors and values Thread.Sleep rejects are caught, and their message becomes
			// the Result.
			if (s != null)
			{
				try {
					Thread.Sleep(Int32.Parse(s));
				}
				catch(Exception e)
				{
					result = e.Message;
				}
			}
			else
				result = "Missing TimeMS parameter.";

			SetupDocument.SetCommandElement("Result", result);
		}

		/// <summary>
		/// Starts FileName with optional Arguments, Verb and WorkingDirectory, with special-folder
		/// substitution applied to FileName, Arguments and WorkingDirectory. UseShellExecute
		/// defaults to false. AllowUI set to true lets the form lose focus; otherwise ForceActive
		/// is set.
		/// </summary>
		private void RunProcess()
		{
			string result = "Success";
			string s = SetupDocument.GetCommandParameter("FileName");

			if(s != null)
			{
				try
				{
					Process process = new Process();

					process.StartInfo.FileName = SubstituteSpecialFolders(s);

					s = SetupDocument.GetCommandParameter("Arguments");

					if(s != null)
					{
						process.StartInfo.Arguments = SubstituteSpecialFolders(s);
					}

					s = SetupDocument.GetCommandParameter("UseShellExecute");

					if (s != null)
					{
						process.StartInfo.UseShellExecute = Boolean.Parse(s);
					}
					else
					{
						process.StartInfo.UseShellExecute = false;
					}

					s = SetupDocument.GetCommandParameter("Verb");

					if (s != null)
					{
						process.StartInfo.Verb = s;
					}

					s = SetupDocument.GetCommandParameter("WorkingDirectory");

					if (s != null)
					{
						process.StartInfo.WorkingDirectory = SubstituteSpecialFolders(s);
					}

					s = SetupDocument.GetCommandParameter("AllowUI");

					if (s != null)
					{
						theMainForm.ForceActive = !Boolean.Parse(s);
					}
					else
					{
						theMainForm.ForceActive = true;
					}

					s = SetupDocument.GetCommandParameter("WaitTimeout");

					// -1 waits for exit. With 0 the call returns at once, and a still-running
					// process leaves the Result as "Success" rather than "Timeout".
					int timeout = -1; //Wait for exit is default

					if (s != null)
					{
						timeout = Int32.Parse(s);
					}

					s = SetupDocument.GetCommandParameter("WillReset");

					// For a process that resets the device, the command is marked Completed and
					// saved before it starts, so a resumed run does not start it again.
					if (s != null && Boolean.Parse(s))
					{
						SetupDocument.SetCommandElement("Completed", true.ToString().ToLower());

						if (!noSaveLogFlag)
							SetupDocument.Save(xmlOutputFileName);
					}

					process.Start();

					if (timeout == -1)
						process.WaitForExit();
					else
						process.WaitForExit(timeout);

					// The exit code is recorded in hex; exit code 255 gives "0xFF". A positive
					// timeout that ends before the process exits gives "Timeout".
					if (process.HasExited)
						result = "0x" + process.ExitCode.ToString("X");
					else if (timeout != 0)
						result = "Timeout";

					process.Close();
				}
				catch(Exception e)
				{
					result = e.Message;
				}
			}
			else
				result = "Error--no file name";

			SetupDocument.SetCommandElement("Result", result);	//Save the resulting code
		}

		private void doFileCopy()
		{
			string result = "Success";
			string sourceFile = SetupDocument.GetCommandParameter("Source");
			string destFile = SetupDocument.GetCommandParameter("Destination");

			try
			{
				sourceFile = SubstituteSpecialFolders(sourceFile);
				destFile = SubstituteSpecialFolders(destFile);
				// The third argument overwrites an existing destination file.
				File.Copy(sourceFile, destFile, true);
			}
			catch(Exception e)
			{
				result =  e.Message;
			}

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doFileSetAttributes()
		{
			string result = "Success";
			string s = SetupDocument.GetCommandParameter("Name");
			string attributeString = SetupDocument.GetCommandParameter("Attributes");

			try
			{
				s = SubstituteSpecialFolders(s);

				if (attributeString == null)
				{
					throw(new Exception("missing attributes parameter"));
				}

				FileInfo fi = new System.IO.FileInfo(s);

				// FileInfo reports a missing file as all attribute bits set, that is -1.
				if (fi.Attributes == (FileAttributes)(-1))
				{
					throw(new Exception("File not found"));
				}

				// This is an equality test, so it rejects only a directory with no other attribute
				// bits set.
				if (fi.Attributes == System.IO.FileAttributes.Directory)
				{
					throw(new Exception("Can't set directory attributes"));
				}

				// Attributes is a decimal number of FileAttributes bits; "3" sets ReadOnly (1) and
				// Hidden (2).
				fi.Attributes = (FileAttributes) System.Convert.ToUInt32(attributeString);
			}
			catch(Exception e)
			{
				result =  e.Message;
			}

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doFileDelete()
		{
			string result = "Success";
			string fn = SetupDocument.GetCommandParameter("Name");

			try
			{
				fn = SubstituteSpecialFolders(fn);
				File.Delete(fn);
			}
			catch(Exception e)
			{
				result =  e.Message;
			}

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doDirectoryMake()
		{
			string result = "Success";
			string fn = SetupDocument.GetCommandParameter("Name");

			try
			{
				fn = SubstituteSpecialFolders(fn);
				Directory.CreateDirectory(fn);
			}
			catch(Exception e)
			{
				result =  e.Message;
			}

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doDirectoryRemove()
		{
			string result = "Success";
			string fn = SetupDocument.GetCommandParameter("Name");
			bool delTree = false;

			try
			{
				fn = SubstituteSpecialFolders(fn);
				// Without Recursive, only an empty directory can be removed.
				string s = SetupDocument.GetCommandParameter("Recursive");

				if (s != null)
				{
					delTree = Boolean.Parse(s);
				}

				Directory.Delete(fn, delTree);
			}
			catch(Exception e)
			{
				result =  e.Message;
			}

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doRegCreateKey()
		{
			string result = "Success";
			string keyName = SetupDocument.GetCommandParameter("Keyname");

			if (keyName != null)
			{
				RegistryKey hive = null;
				// The key must begin with a hive name and a backslash;
				// "HKEY_LOCAL_MACHINE\Software\X" matches LocalMachine. A bare hive name matches
				// none of these hives.
				if (keyName.StartsWith(Registry.LocalMachine.Name + "\\"))
					hive = Registry.LocalMachine;
				else if (keyName.StartsWith(Registry.CurrentUser.Name + "\\"))
					hive = Registry.CurrentUser;
				else if (keyName.StartsWith(Registry.Users.Name + "\\"))
					hive = Registry.Users;
				else if (keyName.StartsWith(Registry.ClassesRoot.Name + "\\"))
					hive = Registry.ClassesRoot;

				if (hive != null)
				{
					// Removes the hive name plus its backslash; for HKEY_LOCAL_MACHINE that is 18
					// + 1 characters, leaving "Software\X".
					string subKeyName = keyName.Remove(0, hive.Name.Length + 1);

					try
					{
						RegistryKey newKey = hive.CreateSubKey(subKeyName);
						newKey.Close();
					}
					catch(Exception e)
					{
						result = e.Message;
					}
				}
				else
					result = "Error-Invalid registry hive.";
			}
			else
				result = "Error-missing parameter \"Keyname\".";

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doRegDeleteKey()
		{
			string result = "Success";
			string keyName = SetupDocument.GetCommandParameter("Keyname");
			string recursiveString = SetupDocument.GetCommandParameter("Recursive");

			if (keyName != null)
			{
				RegistryKey hive = null;
				if (keyName.StartsWith(Registry.LocalMachine.Name + "\\"))
					hive = Registry.LocalMachine;
				else if (keyName.StartsWith(Registry.CurrentUser.Name + "\\"))
					hive = Registry.CurrentUser;
				else if (keyName.StartsWith(Registry.Users.Name + "\\"))
					hive = Registry.Users;
				else if (keyName.StartsWith(Registry.ClassesRoot.Name + "\\"))
					hive = Registry.ClassesRoot;

				if (hive != null)
				{
					string subKeyName = keyName.Remove(0, hive.Name.Length + 1);

					try
					{
						bool recursive = false;

						if (recursiveString != null)
							recursive = Boolean.Parse(recursiveString);

						// Recursive true deletes the key with all its subkeys; otherwise
						// DeleteSubKey is used.
						if (recursive)
							hive.DeleteSubKeyTree(subKeyName);
						else
							hive.DeleteSubKey(subKeyName);
					}
					catch(Exception e)
					{
						result = e.Message;
					}
				}
				else
					result = "Error-Invalid registry hive.";
			}
			else
				result = "Error-missing parameter \"Keyname\".";

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doRegSetValue()
		{
			string result = "Success";
			string keyName = SetupDocument.GetCommandParameter("Keyname");
			string valueName = SetupDocument.GetCommandParameter("Valuename");
			// Value is read as a typed object from the command element, not as an attribute
			// string.
			object rawValueObject = SetupDocument.GetCommandElement("Value");
			RegistryKey newKey = null;

			if (keyName != null && valueName != null && rawValueObject != null)
			{
				try
				{
					RegistryKey hive = null;
					if (keyName.StartsWith(Registry.LocalMachine.Name + "\\"))
						hive = Registry.LocalMachine;
					else if (keyName.StartsWith(Registry.CurrentUser.Name + "\\"))
						hive = Registry.CurrentUser;
					else if (keyName.StartsWith(Registry.Users.Name + "\\"))
						hive = Registry.Users;
					else if (keyName.StartsWith(Registry.ClassesRoot.Name + "\\"))
						hive = Registry.ClassesRoot;

					if (hive != null)
					{
						string subKeyName = keyName.Remove(0, hive.Name.Length + 1);
						// CreateSubKey opens the key if it exists and creates it if it does not.
						newKey = hive.CreateSubKey(subKeyName);
					}
					else
						throw(new Exception("Error-Invalid registry hive."));

					// A UInt32 is cast to Int32 with the same 32 bits, so SetValue writes a DWORD;
					// 4294967295 becomes -1.
					if (rawValueObject.GetType() == System.Type.GetType("System.UInt32"))
					{
						UInt32 v = (UInt32) rawValueObject;
						newKey.SetValue(valueName, (Int32) v);
					}
					else
						newKey.SetValue(valueName, rawValueObject);

				}
				catch(Exception e)
				{
					result = e.Message;
				}

				// Closed after the catch so the key is released whether SetValue succeeded or
				// threw.
				if (newKey != null)
					newKey.Close();
			}
			else
				result = "Error-missing parameter.";

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doRegDeleteValue()
		{
			string result = "Success";
			string keyName = SetupDocument.GetCommandParameter("Keyname");
			string valueName = SetupDocument.GetCommandParameter("Valuename");
			RegistryKey rk = null;

			if (keyName != null && valueName != null)
			{
				try
				{
					RegistryKey hive = null;
					if (keyName.StartsWith(Registry.LocalMachine.Name + "\\"))
						hive = Registry.LocalMachine;
					else if (keyName.StartsWith(Registry.CurrentUser.Name + "\\"))
						hive = Registry.CurrentUser;
					else if (keyName.StartsWith(Registry.Users.Name + "\\"))
						hive = Registry.Users;
					else if (keyName.StartsWith(Registry.ClassesRoot.Name + "\\"))
						hive = Registry.ClassesRoot;

					if (hive != null)
					{
						string subKeyName = keyName.Remove(0, hive.Name.Length + 1);
						// Opens the key writable; a missing key is turned into an error Result.
						rk = hive.OpenSubKey(subKeyName, true);

						if (rk == null)
							throw(new Exception("Error-key does not exist."));
					}
					else
						throw(new Exception("Error-Invalid registry hive."));

					rk.DeleteValue(valueName);
				}
				catch(Exception e)
				{
					result = e.Message;
				}

				if (rk != null)
					rk.Close();
			}
			else
				result = "Error-missing parameter.";

			SetupDocument.SetCommandElement("Result", result);
		}

		/// <summary>
		/// Name may be a single file, a folder whose files are all included, or a folder with a
		/// file mask. Folder and mask matches are sorted in descending case-insensitive order
		/// before each file is passed to SetupDocument.Include. Returns false only when loading a
		/// file fails or the user answers Abort to its validation errors.
		/// </summary>
		private bool doInclude()
		{
			string result = "Success";
			bool success = true;
			string s = SetupDocument.GetCommandParameter("Name");
			string[] files = null;
			string dir = "";

			if (s == null)
				result = "Error-missing parameter.";
			else if (File.Exists(s))
			{
				files = new string[1];
				files[0] = s;
			}
			else if (Directory.Exists(s))
			{
				files = Directory.GetFiles(s);
				Array.Sort(files, new myReverserComparer());
			}
			else
			{
				string fileMask;
				int p = s.LastIndexOf('\\');

				if (p == -1)
				{
					dir = "\\";
					fileMask = s;
				}
				else
				{
					dir = s.Substring(0, p);
					fileMask = s.Substring(p + 1);
				}

				// A name that matches no file, folder or mask folder leaves files null, and the
				// Result stays "Success".
				if (Directory.Exists(dir))
				{
					files = Directory.GetFiles(dir, fileMask);
					Array.Sort(files, new myReverserComparer());
				}
			}

			if (files != null)
				foreach (string fn in files)
				{
					try
					{
						if (!SetupDocument.Include(fn))
						{
							ArrayList errorLines = new ArrayList();
							errorLines.Add(string.Format("Including file: {0}", fn));
							errorLines.Add(SetupDocument.DocumentLoadException.Message);
							theMainForm.Invoke(theMainForm.doDisplayErrorStrings, new object[] {errorLines});
							success = false;

							// Each failure throws into the catch below; the loop then moves to the
							// next file, so the Result holds the message of the last failure.
							throw(new Exception(string.Format("Include file error: {0}", SetupDocument.DocumentLoadException.Message)));
						}

						if (SetupDocument.ValidationErrors != null)
						{
							ArrayList errorLines = new ArrayList();
							errorLines.Add(string.Format("Including file: {0}", fn));
							errorLines.AddRange(SetupDocument.ValidationErrors);
							DialogResult r = (DialogResult)theMainForm.Invoke(theMainForm.doDisplayErrorStrings, new object[] {errorLines});

							if (r == System.Windows.Forms.DialogResult.Abort)
								success = false;

							throw(new Exception("Validation Failed."));
						}
					}
					catch (Exception e)
					{
						result = e.Message;
					}
				}

			SetupDocument.SetCommandElement("Result", result);

			return success;
		}

		private void doCheckAC()
		{
			string result = "Success";
			SystemPowerStatus ps = new SystemPowerStatus();

			// Acts only on battery power, that is when ACLineStatus is 0.
			if (ps.status.ACLineStatus == 0)
			{
				string acMessage = SetupDocument.GetCommandParameter("RequireACMessage");

				if (acMessage == null)
				{
					acMessage = "Need AC Power!";
				}

				// Both limits default to 100, so without RequireACLevel any battery level waits
				// for AC. Parse errors keep the defaults and set the Result.
				byte acLevel = 100;
				string acLevelString = SetupDocument.GetCommandParameter("RequireACLevel");

				byte batLowLevel = 100;
				string batLowLevelString = SetupDocument.GetCommandParameter("BatLowLevel");

				string batLowText = SetupDocument.GetCommandParameter("BatLowMessage");

				string contButtonText = SetupDocument.GetCommandParameter("MenuText");

				if (contButtonText == null)
				{
					contButtonText = "Continue";
				}

				try
				{
					if (acLevelString != null)
						acLevel = Byte.Parse(acLevelString);

					if (batLowLevelString != null)
						batLowLevel = Byte.Parse(batLowLevelString);
				}
				catch(Exception e)
				{
					result = e.Message;
				}

				// With RequireACLevel 20 and BatLowLevel 50, a battery at 15 waits here until AC
				// returns, a battery at 35 takes the next branch, and a battery at 60 shows
				// nothing.
				if (ps.status.BatteryLifePercent <= acLevel)
				{
					theMainForm.Invoke(theMainForm.doSetMessageText, new object[] {acMessage});
					theMainForm.Invoke(theMainForm.doKeepAwake, new object[] {false});
					// The earlier visibility state returned by this call is restored after the
					// wait.
					bool oldMessageState = (bool)theMainForm.Invoke(theMainForm.doVisibleMessageAndComment, new object[] {true});
					// Polls every 10 ms; Refresh re-reads the power status each time.
					while (ps.status.ACLineStatus == 0)
					{
						System.Threading.Thread.Sleep(10);
						ps.Refresh();
					}
					theMainForm.Invoke(theMainForm.doVisibleMessageAndComment, new object[] {oldMessageState});
					theMainForm.Invoke(theMainForm.doKeepAwake, new object[] {true});
				}
				else if (ps.status.BatteryLifePercent <= batLowLevel)
				{
					// Cleared before the message is shown, so only a Continue choice made during
					// this wait, or a return of AC power, ends the loop below.
					theMainForm.bContinue = false;

					// Without BatLowMessage, the AC message is shown and no Continue menu is
					// enabled.
					if (batLowText == null)
					{
						theMainForm.Invoke(theMainForm.doSetMessageText, new object[] {acMessage});
					}
					else
					{
						int percentReplace = batLowText.IndexOf("%%");

						// Splices in the percentage and keeps the second '%'; "Battery at %%" with
						// 35 becomes "Battery at 35%".
						if (percentReplace != -1)
							batLowText = batLowText.Substring(0, percentReplace) + ps.status.BatteryLifePercent.ToString() + batLowText.Substring(percentReplace + 1);

						theMainForm.Invoke(theMainForm.doSetMessageText, new object[] {batLowText});
						theMainForm.Invoke(theMainForm.doEnableMenuSecondary, new object[] {contButtonText});
					}

					theMainForm.Invoke(theMainForm.doKeepAwake, new object[] {false});
					bool oldMessageState = (bool)theMainForm.Invoke(theMainForm.doVisibleMessageAndComment, new object[] {true});
					while (ps.status.ACLineStatus == 0 && !theMainForm.bContinue)
					{
						System.Threading.Thread.Sleep(10);
						ps.Refresh();
					}
					theMainForm.Invoke(theMainForm.doVisibleMessageAndComment, new object[] {oldMessageState});
					theMainForm.Invoke(theMainForm.doKeepAwake, new object[] {true});
					theMainForm.Invoke(theMainForm.doDisableMenu);
				}
			}

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doDisableOnKey()
		{
			string result = "Success";
			string disString = SetupDocument.GetCommandParameter("Disable");

			try
			{
				// "true" captures the key and "false" releases it; a missing or invalid value
				// makes Parse throw, and its message becomes the Result.
				CaptureOnKey(Boolean.Parse(disString));
			}
			catch(Exception e)
			{
				result = e.Message;
			}

			SetupDocument.SetCommandElement("Result", result);
		}

		private void doSetSaveLogFlag()
		{
			try
			{
				// Reads the command's own text rather than an attribute; if that text does not
				// parse, the flag keeps its previous value.
				noSaveLogFlag = Boolean.Parse(SetupDocument.GetCurrentCommandText());
			}
			catch
			{
			}

			return;
		}

		/// <summary>
		/// Makes the first TimeStamp of a run the zero point; a resumed run starts a new zero
		/// point.
		/// </summary>
		bool bFirstTimeStamp = true;
		int startTickCount;

		private void doTimeStamp()
		{
			if (bFirstTimeStamp)
			{
				bFirstTimeStamp = false;
				startTickCount = System.Environment.TickCount;
			}

			long elapsed = System.Environment.TickCount - startTickCount;

			// Converts milliseconds to ticks; 1500 ms becomes "00:00:01.5000000".
			TimeSpan elapsedSpan = new TimeSpan(elapsed * TimeSpan.TicksPerMillisecond);

			SetupDocument.SetCommandElement("Time",  elapsedSpan.ToString());
			SetupDocument.SetCommandElement("Result", "Success");

			return;
		}

		private void doResetDevice()
		{
			// Marks the command done and saves even when noSaveLogFlag is set, so after the reboot
			// the log resumes past this command.
			SetupDocument.SetCommandElement("Completed", true.ToString().ToLower());
			SetupDocument.SetCommandElement("Result", ResetRequired ? "Success" : "Not required");
			SetupDocument.Save(xmlOutputFileName);

			if (ResetRequired)
			{
				SetSystemPowerState(0, POWER_STATE_RESET, 0);
				// If the device resets, no later command starts before it; if the call returns
				// without a reset, the run goes on after 10 seconds.
				Thread.Sleep(10000);
			}
		}

		private void doSetResetRequired()
		{
			string result = "Success";
			string s = SetupDocument.GetCommandParameter("Value");

			try
			{
				// A missing or invalid Value leaves ResetRequired unchanged and stores the Parse
				// error as the Result.
				ResetRequired = Boolean.Parse(s);
			}
			catch (Exception e)
			{
				result = e.Message;
			}

			SetupDocument.SetCommandElement("Result", result);
		}

	}
}
