/*
 * Stand-in piece for the GSM modem (a device, not on these machines). Mono's SerialPort sets
 * and reads the modem-control lines (DTR, RTS, ...) when it opens a port; a pseudo-terminal
 * refuses those ioctls ("Inappropriate ioctl for device"). Preloaded (LD_PRELOAD) into the
 * process that opens the port, this library answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC
 * on a terminal that refuses them as a serial line would, keeping the lines' state, so the
 * stand-in modem on the other end of a pty pair can be opened. Every other call passes through.
 * test.sh builds it with gcc.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int result;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, arg);
	if (result == -1 && (errno == ENOTTY || errno == EINVAL) && isatty(fd)) {
		switch (request) {
		case TIOCMGET: *(int *)arg = modem_lines; return 0;
		case TIOCMSET: modem_lines = *(int *)arg; return 0;
		case TIOCMBIS: modem_lines |= *(int *)arg; return 0;
		case TIOCMBIC: modem_lines &= ~*(int *)arg; return 0;
		}
	}
	return result;
}
