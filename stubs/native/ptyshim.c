/* LD_PRELOAD shim for running under Mono on a pty (stand-in for a real serial port's driver): Mono's
 * SerialPort.Open sets and reads the modem lines (DTR, RTS) with ioctls that a pty refuses; this shim
 * lets those requests succeed and passes every other ioctl on. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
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
    if (real_ioctl == 0)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, argument);
    if (result != 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)argument = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        return 0;
    }
    return result;
}
