/* Stand-in for the few Windows calls the service makes through kernel32 and user32, so that it
 * runs under Mono on Linux; built as libkernel32.so and libuser32.so. Strings come as UTF-8, and
 * a failure leaves errno, which Mono hands on as the Win32 error. */
#include <sys/mount.h>
#include <unistd.h>

/* BOOLEAN CreateSymbolicLink: flag 1 (SYMBOLIC_LINK_FLAG_DIRECTORY) makes no difference here. */
unsigned char CreateSymbolicLink(const char *link, const char *target, unsigned int flags)
{
    return symlink(target, link) == 0;
}

/* BOOL DeleteVolumeMountPoint: unmounts the path. */
int DeleteVolumeMountPoint(const char *mountPoint)
{
    return umount(mountPoint) == 0;
}

/* There is no one to tell: a WM_DEVICECHANGE (0x219) broadcast succeeds, anything else fails. */
int BroadcastSystemMessage(unsigned int flags, unsigned int *recipients, unsigned int message, void *wParam, void *lParam)
{
    return message == 0x219 ? 1 : 0;
}
