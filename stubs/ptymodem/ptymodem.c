/*
 * STAND-IN piece of the device stand-in: the FTDI cable is replaced by a pseudo-terminal, which has
 * no modem-control lines. Mono's SerialPort sets DTR and RTS when it opens a port, and on a
 * pseudo-terminal those ioctls fail with ENOTTY, so Open throws. Loaded with LD_PRELOAD, this
 * library answers the modem-line ioctls on such a terminal as a cable with no lines raised would;
 * every other call goes to the C library unchanged.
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
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
