/* Stand-in for kernel32's GetDiskFreeSpaceExA, which is Windows': the byte counts of the file
   system that holds the directory, over statvfs. Nonzero on success. Mono is pointed at it by a
   <dllmap dll="kernel32.dll"> in the .config of the assembly that imports it. */
#include <stdint.h>
#include <sys/statvfs.h>

int64_t GetDiskFreeSpaceExA(const char *directoryName, int64_t *freeBytesAvailableToCaller,
                            int64_t *totalNumberOfBytes, int64_t *totalNumberOfFreeBytes)
{
    struct statvfs fs;
    if (statvfs(directoryName, &fs) != 0)
        return 0;
    *freeBytesAvailableToCaller = (int64_t)fs.f_bavail * fs.f_frsize;
    *totalNumberOfBytes = (int64_t)fs.f_blocks * fs.f_frsize;
    *totalNumberOfFreeBytes = (int64_t)fs.f_bfree * fs.f_frsize;
    return 1;
}
