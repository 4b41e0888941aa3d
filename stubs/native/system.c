/*
 * Stands in for the Windows system DLLs under Mono: the kernel32 timer, memory and message calls,
 * winmm's PlaySound and crypt32's data protection.
 */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define LMEM_ZEROINIT 0x40
#define FORMAT_MESSAGE_ALLOCATE_BUFFER 0x100
#define ERROR_INVALID_DATA 13

int QueryPerformanceCounter(int64_t *count)
{
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	*count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
	return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
	*frequency = 1000000000;
	return 1;
}

int GetLastError(void)
{
	return errno;
}

void *LocalAlloc(unsigned flags, size_t size)
{
	return flags & LMEM_ZEROINIT ? calloc(1, size) : malloc(size);
}

void *LocalFree(void *memory)
{
	free(memory);
	return NULL;
}

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define GENERIC_ALL 0x10000000u

/* Opens the named file (a "path:stream" name is an ordinary file name here) and returns its
 * descriptor; the name comes as UTF-16. */
intptr_t CreateFile(const uint16_t *name, unsigned access, unsigned share, void *security,
	unsigned disposition, unsigned attributes, void *template_file)
{
	static const int creation[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
	char path[4096], *out = path;
	size_t in_left = 0, out_left = sizeof path - 1;
	char *in = (char *)name;
	int mode = access & GENERIC_ALL || (access & GENERIC_READ && access & GENERIC_WRITE) ? O_RDWR :
		access & GENERIC_WRITE ? O_WRONLY : O_RDONLY;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	while (name[in_left / 2])
		in_left += 2;
	iconv(cd, &in, &in_left, &out, &out_left);
	iconv_close(cd);
	*out = 0;
	return open(path, mode | (disposition <= 5 ? creation[disposition] : 0), 0666);
}

/* The text names the code; with ALLOCATE_BUFFER the buffer argument receives a LocalAlloc'ed copy. */
int FormatMessage(int flags, void *source, int id, int language, void *buffer, int size, void *arguments)
{
	char text[64];
	int length = snprintf(text, sizeof text, "Error %d.", id);
	if (flags & FORMAT_MESSAGE_ALLOCATE_BUFFER) {
		*(char **)buffer = strdup(text);
	} else if (buffer && size > 0) {
		if (length >= size)
			length = size - 1;
		memcpy(buffer, text, length);
		((char *)buffer)[length] = 0;
	}
	return length;
}

/* There is no sound device: playing reports success. */
int PlaySound(const char *sound, int module, int flags)
{
	return 1;
}

typedef struct {
	int length;
	unsigned char *data;
} DATA_BLOB;

static const unsigned char magic[4] = { 'K', 'P', 'D', 'P' };

/* The key comes from the user and the optional entropy, so only the same user with the same
 * entropy restores the data. */
static uint64_t blob_key(const DATA_BLOB *entropy)
{
	uint64_t hash = 14695981039346656037ull ^ (uint64_t)getuid();
	int i;
	for (i = 0; entropy && entropy->data && i < entropy->length; i++)
		hash = (hash ^ entropy->data[i]) * 1099511628211ull;
	return hash | 1;
}

static void blob_xor(unsigned char *out, const unsigned char *in, int length, uint64_t state)
{
	int i;
	for (i = 0; i < length; i++) {
		state ^= state << 13;
		state ^= state >> 7;
		state ^= state << 17;
		out[i] = in[i] ^ (unsigned char)(state >> 24);
	}
}

int CryptProtectData(DATA_BLOB *in, const void *description, DATA_BLOB *entropy, void *reserved,
	void *prompt, int flags, DATA_BLOB *out)
{
	uint64_t key = blob_key(entropy);
	uint32_t check = (uint32_t)(key >> 32);
	out->length = in->length + 8;
	out->data = LocalAlloc(0, out->length);
	memcpy(out->data, magic, 4);
	memcpy(out->data + 4, &check, 4);
	blob_xor(out->data + 8, in->data, in->length, key);
	return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *description, DATA_BLOB *entropy, void *reserved,
	void *prompt, int flags, DATA_BLOB *out)
{
	uint64_t key = blob_key(entropy);
	uint32_t check = (uint32_t)(key >> 32);
	if (in->length < 8 || memcmp(in->data, magic, 4) != 0 || memcmp(in->data + 4, &check, 4) != 0) {
		errno = ERROR_INVALID_DATA;
		return 0;
	}
	out->length = in->length - 8;
	out->data = LocalAlloc(0, out->length ? out->length : 1);
	blob_xor(out->data, in->data + 8, out->length, key);
	return 1;
}
