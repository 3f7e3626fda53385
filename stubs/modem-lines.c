/* Stand-in for what a real serial port has and a pseudo-terminal lacks: its modem lines and its
   parity. Preloaded (LD_PRELOAD) into the process that opens the port. Where the real ioctl fails
   with ENOTTY for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, it keeps the line bits per descriptor
   and succeeds; where the real tcsetattr fails with EINVAL on a pseudo-terminal, it succeeds.
   Everything else passes through untouched. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

#define DESCRIPTORS 4096
#define PTY_SLAVE_FIRST_MAJOR 136
#define PTY_SLAVE_LAST_MAJOR 143

static int lines[DESCRIPTORS];

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	va_start(ap, request);
	int *bits = va_arg(ap, int *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = real_ioctl(fd, request, bits);
	if (result == 0 || errno != ENOTTY || fd < 0 || fd >= DESCRIPTORS)
		return result;
	switch (request) {
	case TIOCMGET: *bits = lines[fd]; return 0;
	case TIOCMSET: lines[fd] = *bits; return 0;
	case TIOCMBIS: lines[fd] |= *bits; return 0;
	case TIOCMBIC: lines[fd] &= ~*bits; return 0;
	}
	return result;
}

int tcsetattr(int fd, int action, const struct termios *settings)
{
	static int (*real_tcsetattr)(int, int, const struct termios *);
	struct stat st;
	if (!real_tcsetattr)
		real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
	int result = real_tcsetattr(fd, action, settings);
	if (result != 0 && errno == EINVAL && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
	    && major(st.st_rdev) >= PTY_SLAVE_FIRST_MAJOR && major(st.st_rdev) <= PTY_SLAVE_LAST_MAJOR)
		return 0;
	return result;
}
