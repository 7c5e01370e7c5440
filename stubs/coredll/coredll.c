/*
 * Stand-in for Windows Mobile's coredll.dll, built as libcoredll.so beside callaNix.exe so that
 * Mono resolves the program's DllImports. Only the functions the program imports are here: the
 * kernel's device-id query (no HAL on a desktop, so it fails as on a device without one), the idle
 * timer reset (a desktop does not suspend), the time zone (from the host clock) and PlaySound
 * (no sound device: it opens the .wav and names it on the console, as the LED stand-in prints its
 * state).
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

int KernelIoControl(int code, void *in, int insize, void *out, int outsize, int *returned)
{
	if (returned) *returned = 0;
	return 0;
}

void SystemIdleTimerReset(void)
{
}

/* TIME_ZONE_INFORMATION: Bias (minutes, UTC = local + bias) first; the names and dates stay zero. */
int GetTimeZoneInformation(unsigned char *tzi)
{
	time_t now = time(NULL);
	struct tm local;
	int32_t bias;
	localtime_r(&now, &local);
	bias = (int32_t)(-local.tm_gmtoff / 60);
	memset(tzi, 0, 172);
	memcpy(tzi, &bias, 4);
	return 0;
}

/* A device path's backslashes are the host's slashes; a file that can't be opened or is no RIFF
   sound plays nothing. Mono passes the name as UTF-8. */
int PlaySound(const char *sound, void *module, unsigned int flags)
{
	char path[4096], riff[4];
	size_t i;
	FILE *f;
	int ok;
	for (i = 0; sound[i] && i < sizeof(path) - 1; i++)
		path[i] = sound[i] == '\\' ? '/' : sound[i];
	path[i] = 0;
	f = fopen(path, "rb");
	if (!f)
		return 0;
	ok = fread(riff, 1, 4, f) == 4 && memcmp(riff, "RIFF", 4) == 0;
	fclose(f);
	if (ok)
	{
		printf("PlaySound: %s\n", sound);
		fflush(stdout);
	}
	return ok;
}
