/*
 * Stand-in help for the device stand-in (stubs/device.py), preloaded into mono with LD_PRELOAD.
 * Mono's SerialPort sets DTR/RTS when it opens a port, and on a pseudo-terminal the kernel answers
 * ENOTTY, so the port would not open. This ioctl reports success for TIOCMGET, TIOCMSET, TIOCMBIS
 * and TIOCMBIC where the kernel answers ENOTTY, and passes every other call through.
 * Build: gcc -shared -fPIC -o bin/ptyioctl.so stubs/ptyioctl.c -ldl
 */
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
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
