/* Stand-in for coredll.dll of Windows CE (see ../shared/STANDINS.md, part 2): the two calls that
   USIClass makes, on Linux, with libgdiplus bitmaps as bitmap handles. */
#include <stdint.h>
#include <stddef.h>

int GdipDisposeImage(void *image);

/* Each byte of the ANSI code page (Latin-1 here) becomes one UTF-16 unit; at most cch are written. */
int MultiByteToWideChar(unsigned cp, unsigned flags, const unsigned char *s, int n, uint16_t *w, int cch)
{
    int i;
    for( i = 0; i < n && i < cch; i++ )
    {
        w[i] = s[i];
    }
    return i;
}

/* The handle deleted last is kept and disposed at the next deletion, so that deleting it again
   returns 0 and does nothing, as in GDI. */
static void *pending;

int DeleteObject(void *h)
{
    if( h == NULL || h == pending )
    {
        return 0;
    }
    if( pending != NULL )
    {
        GdipDisposeImage(pending);
    }
    pending = h;
    return 1;
}
