/*
 * Stand-in for Windows Mobile's coredll.dll, built as libcoredll.so beside callaNix.exe so that
 * Mono resolves the program's DllImports. Only the functions the program imports are here: the
 * kernel's device-id query (no HAL on a desktop, so it fails as on a device without one), the idle
 * timer reset (a desktop does not suspend), the time zone (from the host clock), and the soft
 * keyboard and window lookups (there is no soft keyboard and no window to find).
 */
#include <stdint.h>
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

int SipShowIM(int flags)
{
	return 0;
}

void *FindWindowW(const void *cls, const void *name)
{
	return 0;
}
