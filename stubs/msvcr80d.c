/*
 * Stand-in for the C runtime msvcr80d: the calls that the programs make. The programs keep
 * pointers in 4-byte slots, as the 32-bit process that they were made for did, so every block is
 * mapped below 2 GiB: with MAP_32BIT on x86-64, elsewhere at an address hint below 2 GiB. C++'s
 * new and delete have mangled names that ELF can't hold; each program's App.config maps them to
 * msvcr80d_new and msvcr80d_delete.
 */
#include <stdint.h>
#include <stdlib.h>
#include <sys/mman.h>

#define HEADER 16
#define LOW_LIMIT 0x80000000u

static uintptr_t next_hint = 0x10000000u;

/* A block is a mapping of its own, zero-filled, led by a header that holds its length. */
static void *low_alloc(size_t size) {
    size_t length = size + HEADER;
#ifdef MAP_32BIT
    char *block = mmap(NULL, length, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
#else
    char *block = mmap((void *)next_hint, length, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
#endif
    if (block == MAP_FAILED) return NULL;
    if ((uintptr_t)block + length > LOW_LIMIT) {
        munmap(block, length);
        return NULL;
    }
    next_hint = ((uintptr_t)block + length + 0xFFFF) & ~(uintptr_t)0xFFFF;
    *(size_t *)block = length;
    return block + HEADER;
}

void *calloc(size_t count, size_t size) {
    return low_alloc(count * size);
}

void *msvcr80d_new(size_t size) {
    return low_alloc(size);
}

void msvcr80d_delete(void *pointer) {
    if (pointer) munmap((char *)pointer - HEADER, *(size_t *)((char *)pointer - HEADER));
}

int atoi(const char *text) {
    return (int)strtol(text, NULL, 10);
}

char *strrchr(const char *text, int c) {
    const char *found = NULL;
    do {
        if (*text == (char)c) found = text;
    } while (*text++);
    return (char *)found;
}
