/* Stand-in for the modem lines of the serial cable, part of the serial stand-in (see README).
 * The stand-in's cable is a pty pair, and a pty has no modem lines: Mono's SerialPort.Open sets
 * DTR and RTS and fails with ENOTTY there. Loaded into the program with LD_PRELOAD, this lets
 * the modem-line ioctls succeed (reading no line set) where the real call fails with ENOTTY. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
