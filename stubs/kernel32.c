/* Stand-in for the Win32 calls (and the C++ runtime's operator new) that src/Module.cs makes and
   Linux lacks, built into libkernel32.so. Handles are file descriptors. */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/mman.h>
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
