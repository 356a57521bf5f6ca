/* Stand-in for the Win32 calls (and the C++ runtime's operator new) that src/Module.cs makes and
   Linux lacks, built into libkernel32.so. Handles are file descriptors; port COMn is the terminal
   device named by the environment variable COMn, and its I/O completes at once. Structures are read
   by their 32-bit Windows byte offsets, as Module writes them. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/eventfd.h>
#include <sys/ioctl.h>
#include <sys/mman.h>
#include <termios.h>
#include <unistd.h>

/* Zero-filled memory below 2 GB, since Module keeps pointers in 4-byte ints. */
void *new(unsigned size)
{
	static uintptr_t next = 0x10000000;
	for (; next < 0x80000000u; next += 4096) {
		void *p = mmap((void *)next, size, PROT_READ | PROT_WRITE,
			MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
		if (p == (void *)next) {
			next += (size + 4095) & ~4095u;
			return p;
		}
		if (p != MAP_FAILED)
			munmap(p, size);
	}
	return 0;
}

int CloseHandle(intptr_t handle)
{
	return close(handle) == 0;
}

intptr_t CreateFileA(const char *name, unsigned access, unsigned share, void *security, unsigned creation,
	unsigned flags, void *templateFile)
{
	const char *path = getenv(name);
	return path ? open(path, O_RDWR | O_NOCTTY) : -1;
}

int SetupComm(intptr_t handle, unsigned inQueue, unsigned outQueue)
{
	return isatty(handle);
}

int GetCommState(intptr_t handle, unsigned char *dcb)
{
	struct termios t;
	return tcgetattr(handle, &t) == 0;
}

/* Raw 8N1 at the DCB's BaudRate (offset 4). */
int SetCommState(intptr_t handle, unsigned char *dcb)
{
	struct termios t;
	if (tcgetattr(handle, &t))
		return 0;
	cfmakeraw(&t);
	t.c_cflag |= CLOCAL | CREAD;
	return cfsetspeed(&t, *(unsigned *)(dcb + 4)) == 0 && tcsetattr(handle, TCSANOW, &t) == 0;
}

/* ReadIntervalTimeout (offset 0) MAXDWORD: reads return at once with what is there. */
int SetCommTimeouts(intptr_t handle, unsigned *timeouts)
{
	struct termios t;
	if (tcgetattr(handle, &t))
		return 0;
	t.c_cc[VMIN] = timeouts[0] != 0xFFFFFFFFu;
	t.c_cc[VTIME] = 0;
	return tcsetattr(handle, TCSANOW, &t) == 0;
}

intptr_t CreateEventA(void *security, int manualReset, int initialState, const char *name)
{
	int fd = eventfd(initialState, 0);
	return fd < 0 ? 0 : fd;
}

/* cbInQue (offset 4 of COMSTAT): the bytes waiting to be read. */
int ClearCommError(intptr_t handle, unsigned *errors, unsigned char *status)
{
	int waiting;
	*errors = 0;
	if (ioctl(handle, FIONREAD, &waiting))
		return 0;
	*(unsigned *)(status + 4) = waiting;
	return 1;
}

/* The count goes to the caller and to the OVERLAPPED's InternalHigh (offset 4). */
static int complete(ssize_t count, unsigned *done, unsigned char *overlapped)
{
	if (count < 0)
		return 0;
	*done = *(unsigned *)(overlapped + 4) = count;
	return 1;
}

int ReadFile(intptr_t handle, void *buffer, unsigned size, unsigned *done, unsigned char *overlapped)
{
	return complete(read(handle, buffer, size), done, overlapped);
}

int WriteFile(intptr_t handle, const void *buffer, unsigned size, unsigned *done, unsigned char *overlapped)
{
	return complete(write(handle, buffer, size), done, overlapped);
}

int GetOverlappedResult(intptr_t handle, unsigned char *overlapped, unsigned *done, int wait)
{
	*done = *(unsigned *)(overlapped + 4);
	return 1;
}

unsigned GetLastError(void)
{
	return errno;
}
