/* Stand-in for the modem-control lines of a real serial port (not part of the library).
 * Mono's SerialPort.Open sets DTR and RTS through ioctl(TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC),
 * which a pseudo-terminal refuses with ENOTTY. Preloaded with LD_PRELOAD into the process that
 * uses the library, this wraps ioctl: where the real call fails with ENOTTY for one of those four
 * requests, it answers as a port with idle lines (TIOCMGET gives 0) and returns 0. Every other
 * call is passed through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }

    int r = real_ioctl(fd, request, arg);
    if (r == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = 0;
        }
        errno = 0;
        return 0;
    }
    return r;
}
