/*
 * 替身（stand-in）：给 socat 造的 pty 补上串口的调制解调器控制线（DTR/RTS 等）。
 * Mono 6.8 的 SerialPort.Open 会对端口做 TIOCMGET/TIOCMSET，pty 没有这些线，ioctl 返回 ENOTTY，
 * 打开就失败；真串口不会这样。用 LD_PRELOAD 载入本库后，这几个 ioctl 在 pty 上失败时当作成功
 * （读到的线状态全为 0），其余一切照旧交给系统。只用于本机在 pty 上试串口，产品代码不依赖它。
 *   cc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    r = real_ioctl(fd, request, arg);
    if (r == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
