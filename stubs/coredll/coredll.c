/*
 * Stand-in for the device's system library coredll.dll, for running TSetup off the device
 * (Mono on Linux loads it as libcoredll.so). It is not the device's library: it holds only the
 * functions that TSetup declares, and does for each the plain part that can be seen here.
 *
 * - CreateFileW gives a handle for "PWB1:" (the power key) and -1 for any other name;
 *   DeviceIoControl and CloseHandle on that handle print that the key is captured or released.
 * - GetSystemPowerStatusEx reads "ACLineStatus BatteryLifePercent" from the file named by the
 *   environment variable COREDLL_POWER at every call; with no such file the device is on mains
 *   at 100 percent.
 * - SystemIdleTimerReset does nothing.
 * - SetSystemPowerState with POWER_STATE_RESET prints that the device resets and ends the
 *   process at once, as a reset would.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE 0xFFFFFFFFu
#define PWB1_HANDLE 0x50574231u
#define POWER_STATE_RESET 0x00800000u

typedef struct
{
	unsigned char ACLineStatus;
	unsigned char BatteryFlag;
	unsigned char BatteryLifePercent;
	unsigned char Reserved1;
	unsigned int BatteryLifeTime;
	unsigned int BatteryFullLifeTime;
	unsigned char Reserved2;
	unsigned char BackupBatteryFlag;
	unsigned char BackupBatteryLifePercent;
	unsigned char Reserved3;
	unsigned int BackupBatteryLifeTime;
	unsigned int BackupBatteryFullLifeTime;
} SYSTEM_POWER_STATUS_EX;

unsigned int CreateFileW(const char *fileName, unsigned int desiredAccess, unsigned int shareMode,
	unsigned int securityAttributes, unsigned int creationDisposition, unsigned int flagsAndAttributes,
	unsigned int templateFile)
{
	if (fileName != NULL && strcmp(fileName, "PWB1:") == 0)
		return PWB1_HANDLE;

	return INVALID_HANDLE_VALUE;
}

int DeviceIoControl(unsigned int device, unsigned int ioControlCode, unsigned int inBuffer,
	unsigned int inBufferSize, unsigned int outBuffer, unsigned int outBufferSize,
	unsigned int bytesReturned, unsigned int overlapped)
{
	if (device != PWB1_HANDLE)
		return 0;

	fprintf(stderr, "coredll: power key captured\n");
	return 1;
}

int CloseHandle(unsigned int handle)
{
	if (handle != PWB1_HANDLE)
		return 0;

	fprintf(stderr, "coredll: power key released\n");
	return 1;
}

int GetSystemPowerStatusEx(SYSTEM_POWER_STATUS_EX *status, int update)
{
	unsigned int acLineStatus = 1;
	unsigned int batteryLifePercent = 100;
	const char *fileName = getenv("COREDLL_POWER");
	FILE *f = fileName != NULL ? fopen(fileName, "r") : NULL;

	if (f != NULL)
	{
		if (fscanf(f, "%u %u", &acLineStatus, &batteryLifePercent) != 2)
		{
			acLineStatus = 1;
			batteryLifePercent = 100;
		}
		fclose(f);
	}

	memset(status, 0, sizeof(*status));
	status->ACLineStatus = (unsigned char)acLineStatus;
	status->BatteryLifePercent = (unsigned char)batteryLifePercent;
	return 1;
}

void SystemIdleTimerReset(void)
{
}

unsigned int SetSystemPowerState(unsigned int powerState, unsigned int stateFlags, unsigned int options)
{
	if (stateFlags == POWER_STATE_RESET)
	{
		fprintf(stderr, "coredll: device resets\n");
		_exit(0);
	}

	return 0;
}
