/* Stand-in for a USB-serial adapter's modem-control lines (DTR/RTS/DSR/CTS/CD), as an LD_PRELOAD
 * library: a pseudo-terminal refuses TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY, which makes
 * Mono's SerialPort.Open fail; when the real ioctl fails for those requests this one reports success.
 * Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real_ioctl(fd, request, arg);
    if (r != -1 || (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC))
        return r;
    if (request == TIOCMGET)
        *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
    return 0;
}
