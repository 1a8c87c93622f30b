/*
 * Stand-in for the modem lines of a serial adapter, loaded with LD_PRELOAD. Mono's SerialPort.Open
 * sets DTR and RTS with TIOCMGET and TIOCMSET, which a pseudo-terminal (such as the one the mcu
 * stand-in links as COM1) refuses. For a terminal that refuses them, this answers those two
 * ioctls and keeps the bits it was given; every other call goes on to the C library unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 1024

static int lines[MAX_FD];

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
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)
        && fd >= 0 && fd < MAX_FD && isatty(fd)) {
        if (request == TIOCMGET)
            *(int *)arg = lines[fd];
        else
            lines[fd] = *(const int *)arg;
        return 0;
    }
    return result;
}
