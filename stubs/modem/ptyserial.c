/*
 * Part of the GSM modem stand-in (stubs/modem): preloaded into the mono process
 * (LD_PRELOAD=.../ptyserial.so) so that Mono's SerialPort can open the stand-in's
 * pseudo-terminals. Mono sets DTR/RTS through the modem-control ioctls, which a pty
 * refuses with ENOTTY; on a pty slave they succeed here instead (TIOCMGET reports
 * DTR, RTS, CTS, DSR and CD up). Every other call goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    struct stat st;
    if (result < 0 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
