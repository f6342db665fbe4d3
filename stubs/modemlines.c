/*
 * Stand-in for the modem-control lines (DTR, RTS, CTS, ...) that a pseudo-terminal lacks.
 * Preloaded by stubs/serial-line (LD_PRELOAD) so that Mono's SerialPort, which sets DTR and RTS
 * when it opens a port, can open the socat pseudo-terminals that stand in for the cable.
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC that the real ioctl refuses with ENOTTY are answered
 * from one variable; everything else goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modemLines = 0;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*realIoctl)(int, unsigned long, ...);
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);

	if (!realIoctl)
		realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	result = realIoctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY)
	{
		int *bits = (int *)arg;
		switch (request)
		{
			case TIOCMGET: *bits = modemLines; return 0;
			case TIOCMSET: modemLines = *bits; return 0;
			case TIOCMBIS: modemLines |= *bits; return 0;
			case TIOCMBIC: modemLines &= ~*bits; return 0;
		}
	}
	return result;
}
