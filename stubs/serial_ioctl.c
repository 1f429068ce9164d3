/* Stand-in for the modem lines of a serial port, for the socat pty pair that stands in for a
 * serial line. Mono's SerialPort.Open sets DTR and RTS with TIOCMGET/TIOCMSET, which a pty refuses
 * with ENOTTY. Loaded with LD_PRELOAD, this answers those requests, when the real ioctl refuses
 * them, as a line with no signals set. Every other request goes to the real ioctl unchanged.
 * Built by the test command: gcc -shared -fPIC -o stubs/serial_ioctl.so stubs/serial_ioctl.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list args;
	void *argument;
	int result;

	va_start(args, request);
	argument = va_arg(args, void *);
	va_end(args);
	if (real_ioctl == NULL)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, argument);
	if (result == -1 && errno == ENOTTY)
	{
		switch (request)
		{
		case TIOCMGET:
			*(int *)argument = 0;
			return 0;
		case TIOCMSET:
		case TIOCMBIS:
		case TIOCMBIC:
			return 0;
		}
	}
	return result;
}
