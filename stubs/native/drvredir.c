/*
 * Stand-in for DrvRedirNative2_x86.dll / DrvRedirNative2_x64.dll, the maker's native drive
 * library, which can't be had here. It exports the entry points that 006's NativeLibraryLoader,
 * DriveEnumerator and RedirectedDriveNative declare (version 1.1) and serves as drives the image
 * files of the folder named by the setting JALSARIX_DRIVES_DIR: "*.iso" files are CD-ROM drives
 * (2048-byte sectors), "*.hdd" files hard disk partitions, every other file a removable drive
 * (512-byte sectors). Sectors are read
 * from and written to the files.
 */
#include <dirent.h>
#include <stdio.h>
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

/* ReadError codes of 006 */
enum { READ_OK = 0, ACCESS_DENIED, NO_MEDIUM, READ_ERROR };
/* DriveEnumerator native types */
enum { TYPE_REMOVABLE = 0, TYPE_PARTITION = 1, TYPE_CDROM = 2 };

typedef struct { char name[256]; char path[4096]; int type; } drive_t;
typedef struct { int count; drive_t **drives; } enumeration_t;
typedef struct { drive_t *drive; int fd; int sector_size; long long last_sector; } redirected_t;

int csharp_NativeLibraryLoader_getVersionMajor(void) { return 1; }
int csharp_NativeLibraryLoader_getVersionMinor(void) { return 1; }
int csharp_NativeLibraryLoader_isSupportedByOSVersion(void) { return 1; }

static int ends_with(const char *n, const char *ext)
{
    size_t l = strlen(n);
    return l > 4 && strcasecmp(n + l - 4, ext) == 0;
}

void *csharp_DriveEnumerator_enumerateNative(int checkPermission)
{
    enumeration_t *e = calloc(1, sizeof *e);
    const char *dir = getenv("JALSARIX_DRIVES_DIR");
    DIR *d = dir ? opendir(dir) : NULL;
    struct dirent *de;
    (void)checkPermission;
    while (d && (de = readdir(d)) != NULL) {
        drive_t *drv = calloc(1, sizeof *drv);
        struct stat st;
        snprintf(drv->path, sizeof drv->path, "%s/%s", dir, de->d_name);
        if (stat(drv->path, &st) != 0 || !S_ISREG(st.st_mode)) { free(drv); continue; }
        snprintf(drv->name, sizeof drv->name, "%s", de->d_name);
        drv->type = ends_with(de->d_name, ".iso") ? TYPE_CDROM : ends_with(de->d_name, ".hdd") ? TYPE_PARTITION : TYPE_REMOVABLE;
        e->drives = realloc(e->drives, (e->count + 1) * sizeof *e->drives);
        e->drives[e->count++] = drv;
    }
    if (d) closedir(d);
    return e;
}

/* The drives stay allocated: the drive objects made from them outlive the enumeration. */
void csharp_DriveEnumerator_releaseEnumeration(enumeration_t *e) { free(e->drives); free(e); }

void *csharp_DriveEnumerator_getNativePtr(enumeration_t *e, int idx)
{
    return idx >= 0 && idx < e->count ? e->drives[idx] : NULL;
}

const char *csharp_DriveEnumerator_getNativeName(enumeration_t *e, int idx) { return e->drives[idx]->name; }
int csharp_DriveEnumerator_getNativeType(enumeration_t *e, int idx) { return e->drives[idx]->type; }

redirected_t *csharp_RedirectedDrive_load(drive_t *drive)
{
    redirected_t *r = calloc(1, sizeof *r);
    r->drive = drive;
    r->fd = -1;
    return r;
}

void csharp_RedirectedDrive_free(redirected_t *r) { free(r); }

int csharp_RedirectedDrive_getDriveGeometry(redirected_t *r);

/* Opening also measures the medium. */
int csharp_RedirectedDrive_open(redirected_t *r)
{
    r->fd = open(r->drive->path, O_RDWR);
    if (r->fd < 0) r->fd = open(r->drive->path, O_RDONLY);
    if (r->fd < 0) return access(r->drive->path, F_OK) == 0 ? ACCESS_DENIED : NO_MEDIUM;
    return csharp_RedirectedDrive_getDriveGeometry(r);
}

int csharp_RedirectedDrive_close(redirected_t *r)
{
    if (r->fd >= 0) close(r->fd);
    r->fd = -1;
    return READ_OK;
}

int csharp_RedirectedDrive_lockAccess(redirected_t *r, int unlock) { (void)unlock; return r->fd >= 0 ? READ_OK : NO_MEDIUM; }

int csharp_RedirectedDrive_getDriveGeometry(redirected_t *r)
{
    struct stat st;
    if (r->fd < 0 || fstat(r->fd, &st) != 0) return NO_MEDIUM;
    r->sector_size = r->drive->type == TYPE_CDROM ? 2048 : 512;
    r->last_sector = st.st_size / r->sector_size - 1;
    return READ_OK;
}

int csharp_RedirectedDrive_getSectorSize(redirected_t *r) { return r->sector_size; }
long long csharp_RedirectedDrive_getLastSectorNo(redirected_t *r) { return r->last_sector; }

int csharp_RedirectedDrive_readSectors(redirected_t *r, long long start, int n, void *buf)
{
    size_t len = (size_t)n * r->sector_size;
    if (r->fd < 0) return NO_MEDIUM;
    return pread(r->fd, buf, len, start * r->sector_size) == (ssize_t)len ? READ_OK : READ_ERROR;
}

int csharp_RedirectedDrive_writeSectors(redirected_t *r, long long start, int n, void *buf)
{
    size_t len = (size_t)n * r->sector_size;
    if (r->fd < 0) return NO_MEDIUM;
    if ((fcntl(r->fd, F_GETFL) & O_ACCMODE) == O_RDONLY) return ACCESS_DENIED;
    return pwrite(r->fd, buf, len, start * r->sector_size) == (ssize_t)len ? READ_OK : READ_ERROR;
}

/* Image files don't change their medium. */
int csharp_RedirectedDrive_getMediumChangeState(redirected_t *r) { (void)r; return 0; }
void csharp_RedirectedDrive_mediumRemovedForChange(redirected_t *r) { (void)r; }
void csharp_RedirectedDrive_mediumInsertedAfterChange(redirected_t *r) { (void)r; }
