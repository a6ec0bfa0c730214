/*
 * Builds the setup window in code: a message label docked at the top, a comment label filling the
 * middle and a progress bar at the bottom, with both labels hidden at first. The menu's first item
 * closes the window once it is enabled. On Load the form creates a ProcessCommands bound to itself
 * and calls its init. Only when init returns true does it call Run; otherwise it queues Close.
 * Each public do* field is a delegate aimed at the private method of matching name, so code
 * holding the form can pass it to Invoke or BeginInvoke and have the change made on the UI thread.
 * KeepAwake switches a five-second timer that keeps resetting the system idle timer.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TSetup
{
	/// <summary>
	/// The setup window: a message, a comment and a progress bar. ProcessCommands runs on a worker
	/// thread and changes the window only through Invoke with the delegates below.
	/// </summary>
	public class FormMain : Form
	{
		/// <summary>
		/// Each delegate type matches the signature of one or more private handlers below, so
		/// Invoke can carry arguments and return values across threads.
		/// </summary>
		public delegate DialogResult DisplayErrorStringsDelegate(ArrayList lines);
		public delegate void BoolDelegate(bool value);
		public delegate void IntDelegate(int value);
		public delegate bool VisibleDelegate(bool visible);
		public delegate void StringDelegate(string text);
		public delegate void VoidDelegate();

		/// <summary>
		/// Assigned once in the constructor and not changed afterwards.
		/// </summary>
		public DisplayErrorStringsDelegate doDisplayErrorStrings;
		public BoolDelegate doKeepAwake;
		public IntDelegate doSetProgressMaximum;
		public IntDelegate doSetProgress;
		public VisibleDelegate doVisibleMessageAndComment;
		public StringDelegate doSetMessageText;
		public StringDelegate doSetCommentText;
		public VoidDelegate doEnableMenuMain;
		public StringDelegate doEnableMenuSecondary;
		public VoidDelegate doDisableMenu;
		public VoidDelegate doClose;

		/// <summary>
		/// Set when the user chooses the second menu item.
		/// </summary>
		public volatile bool bContinue = false;

		/// <summary>
		/// While true, the form takes the focus back whenever it loses it.
		/// </summary>
		public bool ForceActive = false;

		/// <summary>
		/// Called once when KeepAwake turns on and again on every timer tick.
		/// </summary>
		[DllImport("coredll.dll")]
		private static extern void SystemIdleTimerReset();

		Label labelMessage;
		Label labelComment;
		ProgressBar progressBar;
		MainMenu mainMenu;
		MenuItem menuItemMain;
		MenuItem menuItemSecondary;
		Timer timerKeepAwake;
		ProcessCommands theProcessCommands;

		public FormMain()
		{
			Text = "TSetup";
			ClientSize = new Size(240, 268);

			labelMessage = new Label();
			labelMessage.Dock = DockStyle.Top;
			labelMessage.Height = 120;
			labelMessage.Visible = false;

			labelComment = new Label();
			labelComment.Dock = DockStyle.Fill;
			labelComment.Visible = false;

			progressBar = new ProgressBar();
			progressBar.Dock = DockStyle.Bottom;

			// The fill label is added first so that docking lays it out last. It then takes only
			// the space left between the 120-pixel top label and the bottom progress bar.
			Controls.Add(labelComment);
			Controls.Add(labelMessage);
			Controls.Add(progressBar);

			// Starts disabled, so the window cannot be closed from the menu until EnableMenuMain
			// runs.
			menuItemMain = new MenuItem("Exit");
			menuItemMain.Enabled = false;
			menuItemMain.Click += new EventHandler(menuItemMain_Click);
			// Not put in the menu here; EnableMenuSecondary adds it with its text, and DisableMenu
			// takes it out again.
			menuItemSecondary = new MenuItem();
			menuItemSecondary.Click += new EventHandler(menuItemSecondary_Click);
			mainMenu = new MainMenu();
			mainMenu.MenuItems.Add(menuItemMain);
			Menu = mainMenu;

			timerKeepAwake = new Timer();
			// 5000 ms between idle timer resets while KeepAwake is on.
			timerKeepAwake.Interval = 5000;
			timerKeepAwake.Tick += new EventHandler(timerKeepAwake_Tick);

			doDisplayErrorStrings = new DisplayErrorStringsDelegate(DisplayErrorStrings);
			doKeepAwake = new BoolDelegate(KeepAwake);
			doSetProgressMaximum = new IntDelegate(SetProgressMaximum);
			doSetProgress = new IntDelegate(SetProgress);
			doVisibleMessageAndComment = new VisibleDelegate(VisibleMessageAndComment);
			doSetMessageText = new StringDelegate(SetMessageText);
			doSetCommentText = new StringDelegate(SetCommentText);
			doEnableMenuMain = new VoidDelegate(EnableMenuMain);
			doEnableMenuSecondary = new StringDelegate(EnableMenuSecondary);
			doDisableMenu = new VoidDelegate(DisableMenu);
			// Points at Form.Close, so invoking it closes the window from the UI thread.
			doClose = new VoidDelegate(Close);

			Load += new EventHandler(FormMain_Load);
			Deactivate += new EventHandler(FormMain_Deactivate);
		}

		private void FormMain_Load(object sender, EventArgs e)
		{
			theProcessCommands = new ProcessCommands(this);

			// When init fails, BeginInvoke posts Close to run after this Load handler has
			// returned, instead of closing from inside it.
			if (theProcessCommands.init())
				theProcessCommands.Run();
			else
				BeginInvoke(doClose);
		}

		private void FormMain_Deactivate(object sender, EventArgs e)
		{
			// With ForceActive set, every loss of activation is answered by Activate straight
			// away.
			if (ForceActive)
				Activate();
		}

		private DialogResult DisplayErrorStrings(ArrayList lines)
		{
			// The lines are joined with CRLF into one box. ToArray(typeof(string)) requires every
			// entry to be a string. The Abort, Retry or Ignore choice, with Abort as default, goes
			// back to the caller through Invoke.
			return MessageBox.Show(string.Join("\r\n", (string[])lines.ToArray(typeof(string))), Text,
				MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
		}

		private void KeepAwake(bool on)
		{
			// Resets at once because the first timer tick only comes after 5 s; turning off just
			// stops the timer.
			if (on)
				SystemIdleTimerReset();

			timerKeepAwake.Enabled = on;
		}

		private void timerKeepAwake_Tick(object sender, EventArgs e)
		{
			SystemIdleTimerReset();
		}

		private void SetProgressMaximum(int maximum)
		{
			// ProgressBar rejects a Value outside Minimum..Maximum, so the maximum must be raised
			// before any progress above the old one is set.
			progressBar.Maximum = maximum;
		}

		private void SetProgress(int progress)
		{
			progressBar.Value = progress;
		}

		private bool VisibleMessageAndComment(bool visible)
		{
			// Returns the earlier visibility so a caller can restore it later. Both labels are
			// switched together, so the message label's state stands for both.
			bool wasVisible = labelMessage.Visible;

			labelMessage.Visible = visible;
			labelComment.Visible = visible;

			return wasVisible;
		}

		private void SetMessageText(string text)
		{
			labelMessage.Text = text;
		}

		private void SetCommentText(string text)
		{
			labelComment.Text = text;
		}

		private void EnableMenuMain()
		{
			menuItemMain.Enabled = true;
		}

		private void EnableMenuSecondary(string text)
		{
			// The text is replaced on every call. The Contains check keeps repeated calls from
			// adding the item twice.
			menuItemSecondary.Text = text;

			if (!mainMenu.MenuItems.Contains(menuItemSecondary))
				mainMenu.MenuItems.Add(menuItemSecondary);
		}

		private void DisableMenu()
		{
			// Only the secondary item is removed; the main item stays in the menu.
			mainMenu.MenuItems.Remove(menuItemSecondary);
		}

		private void menuItemMain_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void menuItemSecondary_Click(object sender, EventArgs e)
		{
			// The field is volatile, so another thread reading it sees this write without a lock.
			// Nothing in this form sets it back to false.
			bContinue = true;
		}
	}
}
