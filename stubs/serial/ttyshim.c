/* Stand-in for a serial port's modem-control lines. A pseudo-terminal (socat's COM<n>) refuses the
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC ioctls with which Mono's SerialPort.Open sets RTS and DTR.
 * Loaded with LD_PRELOAD, this answers 0 for those four where the real call fails with ENOTTY;
 * every other call goes to the real ioctl.
 * Build: cc -shared -fPIC -o ttyshim.so ttyshim.c -ldl */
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
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return ret;
}
