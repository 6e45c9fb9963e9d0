/* Stand-in for a real serial driver, loaded with LD_PRELOAD. Mono 6.8 sets DTR and RTS when it
 * opens a serial port and fails when the modem-line ioctls fail; on a pseudo-terminal Linux answers
 * them with ENOTTY. Here those two ioctls succeed instead, as on a port with no modem lines set:
 * TIOCMGET reads no lines and TIOCMSET is accepted. Nothing else changes.
 * Build: gcc -shared -fPIC -o ttyshim.so ttyshim.c -ldl */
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
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
