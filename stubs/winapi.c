/* Stand-in for the two Windows API functions that the programs call through P/Invoke, which Mono
   has no entry for: user32.dll SystemParametersInfoW and kernel32.dll CreateDirectoryW. Built by
   gcc into shared libraries named user32.dll and kernel32.dll: LD_LIBRARY_PATH points Mono at
   user32.dll, and start.sh preloads kernel32.dll, which Mono's config maps to its own symbols. */
#include <errno.h>
#include <stdint.h>
#include <sys/stat.h>

/* SPI_GETCLIENTAREAANIMATION reads as on, the Windows default; other settings are not served. */
int SystemParametersInfoW(unsigned action, unsigned size, int *value, unsigned flags) {
  if (action != 0x1042) return 0;
  *value = 1;
  return 1;
}

/* Creates the folder named by the UTF-16 path; on failure errno holds the Win32 code, 183 when the
   folder exists, which Marshal.GetLastWin32Error returns. */
int CreateDirectoryW(const uint16_t *path, void *security) {
  char name[4096];
  unsigned n = 0;
  for (; *path && n + 4 < sizeof name; path++) {
    unsigned c = *path;
    if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
    if (c < 0x80) name[n++] = c;
    else if (c < 0x800) { name[n++] = 0xC0 | c >> 6; name[n++] = 0x80 | (c & 63); }
    else if (c < 0x10000) { name[n++] = 0xE0 | c >> 12; name[n++] = 0x80 | (c >> 6 & 63); name[n++] = 0x80 | (c & 63); }
    else { name[n++] = 0xF0 | c >> 18; name[n++] = 0x80 | (c >> 12 & 63); name[n++] = 0x80 | (c >> 6 & 63); name[n++] = 0x80 | (c & 63); }
  }
  name[n] = 0;
  if (mkdir(name, 0777) == 0) return 1;
  errno = errno == EEXIST ? 183 : errno == ENOENT ? 3 : errno == EACCES ? 5 : errno;
  return 0;
}
