/*
 * Stand-in for the Win32 kernel32.dll calls that OCR.exe makes, for Mono on Linux.
 * Mono routes kernel32.dll to the process itself (__Internal), so this library is
 * loaded with LD_PRELOAD (see env.sh). Each call does its work with Linux calls:
 *   CreateSemaphore, WaitForSingleObject, ReleaseSemaphore, CloseHandle - a named
 *     semaphore across processes: one lock byte a count in a file under /tmp, held
 *     with open-file-description locks, so the system frees it when the process ends;
 *   GetDriveType, GetVolumeInformation, GetDiskFreeSpaceEx - the file system that
 *     holds a folder (statfs, statvfs, /proc/self/mounts);
 *   WriteProfileString - a key in a section of the profile file $HOME/win.ini.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <mntent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef unsigned int DWORD;

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define INFINITE 0xFFFFFFFF
#define FILE_READ_ONLY_VOLUME 0x00080000

struct semaphore { int fd; int max; int held; };

/* A Win32 path as a Linux one: '\' separators become '/'. */
static void unix_path(const char *path, char *out, size_t size)
{
	snprintf(out, size, "%s", path ? path : "");
	for (char *p = out; *p; p++)
		if (*p == '\\')
			*p = '/';
	if (!*out)
		snprintf(out, size, ".");
}

void *CreateSemaphore(void *attributes, int initial, int maximum, const char *name)
{
	char file[4096];
	(void)attributes;
	(void)initial;
	snprintf(file, sizeof file, "/tmp/%s.semaphore", name);
	for (char *p = file + 5; *p; p++)
		if (*p == '/')
			*p = '_';
	struct semaphore *s = malloc(sizeof *s);
	s->fd = open(file, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
	if (s->fd < 0) {
		free(s);
		return NULL;
	}
	s->max = maximum;
	s->held = -1;
	return s;
}

static BOOL lock_byte(int fd, int byte, short type)
{
	struct flock fl = { .l_type = type, .l_whence = SEEK_SET, .l_start = byte, .l_len = 1 };
	return fcntl(fd, F_OFD_SETLK, &fl) == 0;
}

DWORD WaitForSingleObject(void *handle, DWORD milliseconds)
{
	struct semaphore *s = handle;
	struct timespec start, now, pause = { 0, 10 * 1000000 };
	clock_gettime(CLOCK_MONOTONIC, &start);
	for (;;) {
		for (int i = 0; i < s->max; i++)
			if (lock_byte(s->fd, i, F_WRLCK)) {
				s->held = i;
				return WAIT_OBJECT_0;
			}
		clock_gettime(CLOCK_MONOTONIC, &now);
		long elapsed = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
		if (milliseconds != INFINITE && elapsed >= (long)milliseconds)
			return WAIT_TIMEOUT;
		nanosleep(&pause, NULL);
	}
}

BOOL ReleaseSemaphore(void *handle, int count, int *previous)
{
	struct semaphore *s = handle;
	(void)count;
	if (s->held < 0)
		return 0;
	if (previous)
		*previous = s->max - 1;
	lock_byte(s->fd, s->held, F_UNLCK);
	s->held = -1;
	return 1;
}

BOOL CloseHandle(void *handle)
{
	struct semaphore *s = handle;
	close(s->fd);
	free(s);
	return 1;
}

enum { DRIVE_UNKNOWN, DRIVE_NO_ROOT_DIR, DRIVE_REMOVABLE, DRIVE_FIXED, DRIVE_REMOTE, DRIVE_CDROM };

unsigned int GetDriveType(const char *root)
{
	char path[4096];
	struct statfs fs;
	unix_path(root, path, sizeof path);
	if (statfs(path, &fs) != 0)
		return DRIVE_NO_ROOT_DIR;
	switch ((unsigned long)fs.f_type) {
	case 0x6969:		/* NFS */
	case 0x517B:		/* SMB */
	case 0xFE534D42:	/* SMB2 */
	case 0xFF534D42:	/* CIFS */
		return DRIVE_REMOTE;
	case 0x9660:		/* ISO 9660 */
	case 0x15013346:	/* UDF */
		return DRIVE_CDROM;
	default:
		return DRIVE_FIXED;
	}
}

/* The mount that holds path: the longest mount point that starts it. */
static void find_mount(const char *path, char *dir, size_t dirsize, char *type, size_t typesize)
{
	char real[4096];
	size_t best = 0;
	if (!realpath(path, real))
		snprintf(real, sizeof real, "%s", path);
	snprintf(dir, dirsize, "/");
	snprintf(type, typesize, "unknown");
	FILE *mounts = setmntent("/proc/self/mounts", "r");
	if (!mounts)
		return;
	struct mntent *m;
	while ((m = getmntent(mounts)) != NULL) {
		size_t n = strlen(m->mnt_dir);
		if (strncmp(real, m->mnt_dir, n) == 0 && (real[n] == '/' || real[n] == 0 || n == 1) && n >= best) {
			best = n;
			snprintf(dir, dirsize, "%s", m->mnt_dir);
			snprintf(type, typesize, "%s", m->mnt_type);
		}
	}
	endmntent(mounts);
}

BOOL GetVolumeInformation(const char *root, char *label, int labelsize, int *serial,
	int *maxcomponent, int *flags, char *fsname, int fsnamesize)
{
	char path[4096], dir[4096], type[256];
	struct statvfs vfs;
	unix_path(root, path, sizeof path);
	if (statvfs(path, &vfs) != 0) {
		errno = ENOENT;
		return 0;
	}
	find_mount(path, dir, sizeof dir, type, sizeof type);
	const char *base = strrchr(dir, '/');
	if (label && labelsize > 0)
		snprintf(label, labelsize, "%s", base && base[1] ? base + 1 : "");
	if (fsname && fsnamesize > 0)
		snprintf(fsname, fsnamesize, "%s", type);
	*serial = (int)vfs.f_fsid;
	*maxcomponent = (int)vfs.f_namemax;
	*flags = (vfs.f_flag & ST_RDONLY) ? FILE_READ_ONLY_VOLUME : 0;
	return 1;
}

BOOL GetDiskFreeSpaceEx(const char *path, long long *available, long long *total, long long *free_bytes)
{
	char unixpath[4096];
	struct statvfs vfs;
	unix_path(path, unixpath, sizeof unixpath);
	if (statvfs(unixpath, &vfs) != 0)
		return 0;
	*available = (long long)vfs.f_bavail * vfs.f_frsize;
	*total = (long long)vfs.f_blocks * vfs.f_frsize;
	*free_bytes = (long long)vfs.f_bfree * vfs.f_frsize;
	return 1;
}

/* Sets key=value in [section] of $HOME/win.ini, adding the section or key where missing. */
BOOL WriteProfileString(const char *section, const char *key, const char *value)
{
	char file[4096], line[4096], header[1024];
	const char *home = getenv("HOME");
	snprintf(file, sizeof file, "%s/win.ini", home ? home : "/tmp");
	snprintf(header, sizeof header, "[%s]", section);
	size_t keylen = strlen(key);
	char *out = NULL;
	size_t outsize = 0;
	FILE *o = open_memstream(&out, &outsize);
	FILE *in = fopen(file, "r");
	int insection = 0, done = 0;
	while (in && fgets(line, sizeof line, in)) {
		line[strcspn(line, "\r\n")] = 0;
		if (line[0] == '[') {
			if (insection && !done) {
				fprintf(o, "%s=%s\n", key, value);
				done = 1;
			}
			insection = strcasecmp(line, header) == 0;
		} else if (insection && strncasecmp(line, key, keylen) == 0 && line[keylen] == '=') {
			if (!done)
				fprintf(o, "%s=%s\n", key, value);
			done = 1;
			continue;
		}
		fprintf(o, "%s\n", line);
	}
	if (in)
		fclose(in);
	if (!done) {
		if (!insection)
			fprintf(o, "%s\n", header);
		fprintf(o, "%s=%s\n", key, value);
	}
	fclose(o);
	FILE *w = fopen(file, "w");
	if (w)
		fputs(out, w);
	free(out);
	return w != NULL && fclose(w) == 0;
}
