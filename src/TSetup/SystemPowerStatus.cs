/*
 * Keeps a SYSTEM_POWER_STATUS_EX that is filled through GetSystemPowerStatusEx once when
 * constructed and again on each Refresh.
 */
using System;
using System.Runtime.InteropServices;

namespace TSetup
{
	/// <summary>
	/// The device's power status, read through coredll's GetSystemPowerStatusEx.
	/// </summary>
	public class SystemPowerStatus
	{
		// Same layout as the device's SYSTEM_POWER_STATUS_EX structure.
		[StructLayout(LayoutKind.Sequential)]
		public struct SYSTEM_POWER_STATUS_EX
		{
			/// <summary>
			/// Sequential layout means field order and widths (byte or uint) must follow the native
			/// structure. Moving a field would shift every value after it.
			/// </summary>
			public byte ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte Reserved1;
			public uint BatteryLifeTime;
			public uint BatteryFullLifeTime;
			public byte Reserved2;
			public byte BackupBatteryFlag;
			public byte BackupBatteryLifePercent;
			public byte Reserved3;
			public uint BackupBatteryLifeTime;
			public uint BackupBatteryFullLifeTime;
		}

		[DllImport("coredll.dll")]
		private static extern bool GetSystemPowerStatusEx(ref SYSTEM_POWER_STATUS_EX pStatus, bool fUpdate);

		public SYSTEM_POWER_STATUS_EX status;

		public SystemPowerStatus()
		{
			Refresh();
		}

		public void Refresh()
		{
			// Passing true for fUpdate asks for a fresh reading; the bool the call returns is not
			// kept.
			GetSystemPowerStatusEx(ref status, true);
		}
	}
}
