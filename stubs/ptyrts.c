/*
 * Stand-in for the modem-control lines of a real serial adapter. A socat pty has no RTS/DTR
 * lines, so the ioctl calls that read or set them fail there. Loaded with LD_PRELOAD, this
 * answers those calls as a serial adapter would (the lines read as set, a change succeeds)
 * and passes every other ioctl through unchanged.
 * Build: gcc -shared -fPIC -o ptyrts.so stubs/ptyrts.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <sys/ioctl.h>
#include <stdarg.h>

int ioctl(int fd, unsigned long request, ...)
{
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    static int (*real_ioctl)(int, unsigned long, void *);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result != 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_RTS | TIOCM_DTR | TIOCM_CTS | TIOCM_DSR;
        return 0;
    }
    return result;
}
