/*
 * LD_PRELOAD helper, not part of the program: lets mono 6.8's SerialPort open a
 * pseudo-terminal (the device stand-in's line).  Mono sets RTS through
 * ioctl(TIOCMGET/TIOCMSET/...), which a pty answers with ENOTTY, and mono 6.8
 * then fails Open() with "Inappropriate ioctl for device".  Here those modem-line
 * calls succeed on a pty instead (TIOCMGET reports no lines); every other call
 * goes to the real ioctl().
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int ret;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (!real_ioctl)
		real_ioctl = dlsym(RTLD_NEXT, "ioctl");
	ret = real_ioctl(fd, request, arg);
	if (ret < 0 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return ret;
}
