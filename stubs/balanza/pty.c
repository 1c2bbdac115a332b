/*
 * Stand-in for a scale's serial cable, part two (part one is balanza.sh).
 * Mono's SerialPort.Open sets the modem lines (DTR, RTS) with ioctl, which a pseudo-terminal
 * refuses (ENOTTY), so a port made by socat can't be opened. Loaded with LD_PRELOAD, this
 * library lets those ioctls succeed on a terminal, reporting every modem line as up.
 * When the scale's end goes away, a read of that port gives end-of-file, on which Mono's
 * ReadLine spins; here it gives EIO instead, the error a serial port gives when it is unplugged.
 * Build: make -C stubs
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static unsigned char puerto[4096];   /* fds opened as a port through this library */

int ioctl(int fd, unsigned long pedido, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, pedido);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, pedido, arg);
    if (r < 0 && errno == ENOTTY && isatty(fd)
        && (pedido == TIOCMGET || pedido == TIOCMSET || pedido == TIOCMBIS || pedido == TIOCMBIC))
    {
        if (pedido == TIOCMGET) *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        if (fd < (int)sizeof puerto) puerto[fd] = 1;
        return 0;
    }
    return r;
}

ssize_t read(int fd, void *buf, size_t n)
{
    static ssize_t (*real)(int, void *, size_t);
    if (!real) real = (ssize_t (*)(int, void *, size_t))dlsym(RTLD_NEXT, "read");
    ssize_t r = real(fd, buf, n);
    if (r == 0 && n > 0 && fd >= 0 && fd < (int)sizeof puerto && puerto[fd]) { errno = EIO; return -1; }
    return r;
}

int close(int fd)
{
    static int (*real)(int);
    if (!real) real = (int (*)(int))dlsym(RTLD_NEXT, "close");
    if (fd >= 0 && fd < (int)sizeof puerto) puerto[fd] = 0;
    return real(fd);
}
