/* Stand-in for USI.dll, the scanner driver of the handheld, and its device (see
   ../shared/STANDINS.md, part 3). Each line of the USI_SCANS file is one trigger pull; pictures are
   libgdiplus bitmaps, whose pointers serve as bitmap handles. One driver per process. */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { int cx, cy; } SIZE;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

/* Mirrors USIClass.BCRCTL; symbology[type - 1] is the block of types 1 (bcrCODABAR) to 16
   (bcrAztec), with bcrReserved16 at 14. */
typedef struct { uint16_t bMirrorImage, bAddSymbolInfo, bConvAscii, nLabelNum, nReserved, nAddPosMode, nDecodeLimit; } BCRCMN;
typedef struct { uint16_t fMode, nMin, nMax, nStart, nEnd; } BCRPRM;
typedef struct { uint16_t fMode; uint32_t nMin, nMax; uint16_t nMinBars, nMaxBars, nStart, nEnd; } BCRPRM_PHRM;
typedef struct { uint16_t fMode, nBottom, nTop, nLeft, nRight; } BCRCNTR;
typedef struct { BCRCMN bcrCommon; BCRPRM symbology[16]; BCRPRM_PHRM bcrPharma; BCRCNTR bcrCenterReadMode; } BCRCTL;

/* The settings profile. */
typedef struct
{
    BCRCTL bcrctl;
    int terminator;
    int echoMode;
    WCHAR echoSound[64];
    int replaceEnable;
    unsigned char replaceOld, replaceNew;
    unsigned char engine[256];
} PROFILE;

/* libgdiplus */
typedef struct { uint32_t GdiplusVersion; void *DebugEventCallback; int SuppressBackgroundThread, SuppressExternalCodecs; } GdiplusStartupInput;
typedef struct { GUID Guid; uint32_t NumberOfValues, Type; void *Value; } EncoderParameter;
typedef struct { uint32_t Count; EncoderParameter Parameter[1]; } EncoderParameters;
int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipCreateBitmapFromFile(const WCHAR *name, void **bitmap);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipCloneImage(void *image, void **clone);
int GdipGetImageWidth(void *image, unsigned *width);
int GdipGetImageHeight(void *image, unsigned *height);
int GdipGetImageGraphicsContext(void *image, void **graphics);
int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int width, int height);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);
int GdipSaveImageToFile(void *image, const WCHAR *name, const GUID *encoder, const EncoderParameters *parameters);

enum { SM_ERROR_SYS = 1, SM_ERROR = 2, SM_DATAREADY = 5, SM_NOREAD = 8, SM_TRIGGER = 15, SM_IMAGEREADY = 20, SM_IMAGEPREVIEW = 21, SM_PROGRESS_IMAGE = 101 };
enum { SWM_BARCODE, SWM_IMAGE, SWM_VIDEO, SWM_SETTING, SWM_IMAGE_PREVIEW };
enum { ERROR_UNKNOWN_SYMBOLOGY = 1, ERROR_PICTURE = 2 };

#define DEFAULT_VERSION "5.25.100603"
#define TYPES 18
static const char *names[TYPES] = { NULL, "CODABAR", "CODE39", "ITF", "UPCEAN", "CODE128", "EAN128", "CODE93", "PDF417",
    "QRCode", "DataMatrix", "MaxiCode", "PostalCode", "RSSCode", "Composite", NULL, "Aztec", "Pharma" };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static pthread_once_t gdiplus = PTHREAD_ONCE_INIT;
static pthread_t scanner;
static void (*window)(void *hwnd, int msg, intptr_t wParam, intptr_t lParam);
static unsigned message;
static PROFILE profile;
static int stopping, scanning, autoScanning, mode, promptMessages, errorMessages;
static unsigned autoInterval;
static unsigned char data[4096];
static unsigned dataLength, dataType;
static int dataPending;
static unsigned lastError, lastSysError;
static char errorText[512], sysErrorText[512];
/* What the scanner has read of USI_SCANS and not yet taken. */
static char buffer[4097];
static size_t buffered;
static void *picture;
static SIZE previewSize;
static unsigned previewTimeout;

static const char *setting(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value != NULL ? value : fallback;
}

/* Latin-1 to UTF-16, cut to len units with the terminating NUL. */
static void widen(WCHAR *out, unsigned len, const char *in)
{
    unsigned i;
    for( i = 0; len > 0 && i < len - 1 && in[i] != '\0'; i++ )
    {
        out[i] = (unsigned char)in[i];
    }
    if( len > 0 )
    {
        out[i] = 0;
    }
}

/* UTF-16 to Latin-1 ('?' for the rest), cut to size bytes with the terminating NUL. */
static void narrow(char *out, unsigned size, const WCHAR *in)
{
    unsigned i;
    for( i = 0; in != NULL && i < size - 1 && in[i] != 0; i++ )
    {
        out[i] = in[i] < 256 ? (char)in[i] : '?';
    }
    out[i] = '\0';
}

static void copy_wide(WCHAR *out, unsigned len, const WCHAR *in)
{
    unsigned i;
    for( i = 0; len > 0 && i < len - 1 && in != NULL && in[i] != 0; i++ )
    {
        out[i] = in[i];
    }
    if( len > 0 )
    {
        out[i] = 0;
    }
}

static void start_gdiplus(void)
{
    GdiplusStartupInput input = { 1, NULL, 0, 0 };
    uintptr_t token;
    GdiplusStartup(&token, &input, NULL);
}

static void post(int code, intptr_t lParam)
{
    window((void *)window, (int)message, code, lParam);
}

static void defaults(void)
{
    int i;
    memset(&profile, 0, sizeof profile);
    for( i = 0; i < 16; i++ )
    {
        profile.bcrctl.symbology[i].fMode = i == 14 ? 0 : 1;
    }
    profile.bcrctl.bcrPharma.fMode = 1;
    profile.echoMode = 1;
}

static int save_profile(const char *path)
{
    FILE *file = fopen(path, "wb");
    int ok;
    if( file == NULL )
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    ok = fwrite(&profile, sizeof profile, 1, file) == 1;
    pthread_mutex_unlock(&lock);
    return fclose(file) == 0 && ok;
}

static int load_profile(const char *path, int formulaOnly)
{
    PROFILE loaded;
    FILE *file = fopen(path, "rb");
    int ok;
    if( file == NULL )
    {
        return 0;
    }
    ok = fread(&loaded, sizeof loaded, 1, file) == 1;
    fclose(file);
    pthread_mutex_lock(&lock);
    if( ok && formulaOnly )
    {
        profile.bcrctl = loaded.bcrctl;
    }
    else if( ok )
    {
        profile = loaded;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

static void device_error(const char *format, const char *word, unsigned number)
{
    pthread_mutex_lock(&lock);
    lastError = number;
    snprintf(errorText, sizeof errorText, format, word);
    if( errorMessages )
    {
        fprintf(stderr, "USI: %s\n", errorText);
    }
    pthread_mutex_unlock(&lock);
    post(SM_ERROR, 0);
}

/* Waits ms milliseconds, then until scanning is on and no data is pending; 0 when stopping. */
static int wait_to_scan(unsigned ms)
{
    struct timespec until;
    int go;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (ms % 1000) * 1000000L;
    if( until.tv_nsec >= 1000000000L )
    {
        until.tv_sec++;
        until.tv_nsec -= 1000000000L;
    }
    pthread_mutex_lock(&lock);
    while( !stopping && pthread_cond_timedwait(&changed, &lock, &until) != ETIMEDOUT )
    {
    }
    while( !stopping && (!scanning || dataPending) )
    {
        pthread_cond_wait(&changed, &lock);
    }
    go = !stopping;
    pthread_mutex_unlock(&lock);
    return go;
}

/* Reads the next line of fd into line; 0 at the end of the file or when stopping. */
static int next_line(int fd, char *line, size_t size)
{
    for( ;; )
    {
        char *end = memchr(buffer, '\n', buffered);
        struct pollfd wait = { fd, POLLIN, 0 };
        ssize_t got;
        if( end != NULL )
        {
            size_t n = (size_t)(end - buffer);
            size_t kept = n < size - 1 ? n : size - 1;
            memcpy(line, buffer, kept);
            line[kept] = '\0';
            if( kept > 0 && line[kept - 1] == '\r' )
            {
                line[kept - 1] = '\0';
            }
            buffered -= n + 1;
            memmove(buffer, end + 1, buffered);
            return 1;
        }
        if( poll(&wait, 1, 100) <= 0 )
        {
            int stop;
            pthread_mutex_lock(&lock);
            stop = stopping;
            pthread_mutex_unlock(&lock);
            if( stop )
            {
                return 0;
            }
            continue;
        }
        got = read(fd, buffer + buffered, sizeof buffer - 1 - buffered);
        if( got < 0 && errno == EAGAIN )
        {
            continue;
        }
        if( got <= 0 )
        {
            if( buffered == 0 )
            {
                return 0;
            }
            buffer[buffered] = '\n';
            got = 1;
        }
        buffered += (size_t)got;
    }
}

static int readable(unsigned type)
{
    unsigned fMode = type == 17 ? profile.bcrctl.bcrPharma.fMode : profile.bcrctl.symbology[type - 1].fMode;
    return type == 12 ? fMode != 0 : (fMode & 0x0001) != 0;
}

static void take_picture(const char *path)
{
    WCHAR name[1024];
    void *loaded = NULL;
    int current;
    pthread_mutex_lock(&lock);
    current = mode;
    pthread_mutex_unlock(&lock);
    if( current == SWM_IMAGE )
    {
        post(SM_TRIGGER, 0);
        post(SM_PROGRESS_IMAGE, 50);
    }
    else if( current != SWM_IMAGE_PREVIEW && current != SWM_VIDEO )
    {
        post(SM_NOREAD, 0);
        return;
    }
    widen(name, 1024, path);
    if( GdipCreateBitmapFromFile(name, &loaded) != 0 )
    {
        device_error("cannot load picture %s", path, ERROR_PICTURE);
        return;
    }
    pthread_mutex_lock(&lock);
    if( picture != NULL )
    {
        GdipDisposeImage(picture);
    }
    picture = loaded;
    pthread_mutex_unlock(&lock);
    if( current == SWM_IMAGE )
    {
        post(SM_PROGRESS_IMAGE, 100);
        post(SM_IMAGEREADY, 0);
    }
    else
    {
        post(SM_IMAGEPREVIEW, 0);
    }
}

static void take(char *line)
{
    char *text = strchr(line, ' ');
    unsigned type, i;
    int code = SM_NOREAD;
    if( text != NULL )
    {
        *text++ = '\0';
    }
    else
    {
        text = line + strlen(line);
    }
    if( strcmp(line, "picture") == 0 )
    {
        take_picture(text);
        return;
    }
    for( type = 1; type < TYPES && (names[type] == NULL || strcmp(names[type], line) != 0); type++ )
    {
    }
    if( type == TYPES )
    {
        device_error("unknown symbology %s", line, ERROR_UNKNOWN_SYMBOLOGY);
        return;
    }
    pthread_mutex_lock(&lock);
    if( (mode == SWM_BARCODE || mode == SWM_IMAGE) && readable(type) )
    {
        for( i = 0; text[i] != '\0' && i < sizeof data; i++ )
        {
            unsigned char c = (unsigned char)text[i];
            data[i] = profile.replaceEnable && c == profile.replaceOld ? profile.replaceNew : c;
        }
        dataLength = i;
        dataType = type;
        dataPending = 1;
        code = SM_DATAREADY;
    }
    pthread_mutex_unlock(&lock);
    post(code, 0);
}

static void *scan(void *unused)
{
    const char *path = getenv("USI_SCANS");
    char line[4096];
    unsigned pause = 0;
    int fd;
    if( path == NULL )
    {
        return NULL;
    }
    fd = open(path, O_RDONLY | O_NONBLOCK);
    if( fd < 0 )
    {
        pthread_mutex_lock(&lock);
        lastSysError = (unsigned)errno;
        snprintf(sysErrorText, sizeof sysErrorText, "%s", strerror(errno));
        if( errorMessages )
        {
            fprintf(stderr, "USI: %s: %s\n", path, sysErrorText);
        }
        pthread_mutex_unlock(&lock);
        post(SM_ERROR_SYS, 0);
        return NULL;
    }
    buffered = 0;
    while( wait_to_scan(pause) && next_line(fd, line, sizeof line) )
    {
        take(line);
        pthread_mutex_lock(&lock);
        pause = autoScanning ? autoInterval : 100;
        pthread_mutex_unlock(&lock);
    }
    close(fd);
    return NULL;
}

void USI_GetVersion(unsigned *major, unsigned *minor, WCHAR build[32])
{
    char text[32] = "";
    *major = *minor = 0;
    sscanf(setting("USI_VERSION", DEFAULT_VERSION), "%u.%u.%29[^.]", major, minor, text);
    strcat(text, ".0");
    widen(build, 32, text);
}

int USI_Register(void *hwnd, unsigned msg)
{
    if( hwnd == NULL )
    {
        return 0;
    }
    pthread_once(&gdiplus, start_gdiplus);
    defaults();
    load_profile(setting("USI_SETTINGS", "USI.settings"), 0);
    window = hwnd;
    message = msg;
    stopping = scanning = autoScanning = dataPending = 0;
    mode = SWM_BARCODE;
    pthread_create(&scanner, NULL, scan, NULL);
    return 1;
}

void USI_Unregister(void)
{
    if( window == NULL )
    {
        return;
    }
    pthread_mutex_lock(&lock);
    stopping = 1;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    pthread_join(scanner, NULL);
    window = NULL;
}

int USI_EnableScan(int enable)
{
    if( window == NULL )
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    scanning = enable != 0;
    pthread_cond_broadcast(&changed);
    if( promptMessages )
    {
        fprintf(stderr, "USI: scanning %s\n", scanning ? "on" : "off");
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

unsigned USI_GetDataLength(void)
{
    unsigned length;
    pthread_mutex_lock(&lock);
    length = dataPending ? dataLength : 0;
    pthread_mutex_unlock(&lock);
    return length;
}

unsigned USI_GetData(unsigned char *buffer, unsigned len, unsigned *type)
{
    unsigned copied = 0;
    pthread_mutex_lock(&lock);
    *type = 0;
    if( dataPending )
    {
        copied = len < dataLength ? len : dataLength;
        memcpy(buffer, data, copied);
        *type = dataType;
    }
    pthread_mutex_unlock(&lock);
    return copied;
}

void USI_ResetData(void)
{
    pthread_mutex_lock(&lock);
    dataPending = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
}

void USI_ReadOK(void)
{
    char sound[64];
    USI_ResetData();
    pthread_mutex_lock(&lock);
    narrow(sound, sizeof sound, profile.echoSound);
    if( profile.echoMode != 2 )
    {
        fprintf(stderr, "%s\n", profile.echoMode == 1 ? "beep" : sound);
    }
    pthread_mutex_unlock(&lock);
}

int USI_GetBarcodeName(unsigned type, WCHAR *buffer, unsigned len)
{
    if( type >= TYPES || names[type] == NULL )
    {
        return 0;
    }
    widen(buffer, len, names[type]);
    return 1;
}

int USI_StartAutoScan(unsigned interval)
{
    if( interval == 0 )
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    autoScanning = 1;
    autoInterval = interval;
    pthread_mutex_unlock(&lock);
    return 1;
}

void USI_StopAutoScan(void)
{
    pthread_mutex_lock(&lock);
    autoScanning = 0;
    pthread_mutex_unlock(&lock);
}

int USI_IsAutoScanning(void)
{
    return autoScanning;
}

int USI_SetWorkingMode(int workingMode)
{
    if( workingMode < SWM_BARCODE || workingMode > SWM_IMAGE_PREVIEW )
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    mode = workingMode;
    pthread_mutex_unlock(&lock);
    return 1;
}

void USI_EnablePromptMessage(int enable)
{
    promptMessages = enable;
}

void USI_EnableErrorMessage(int enable)
{
    errorMessages = enable;
}

/* Copies an error's text to buffer and gives its number. */
static unsigned error_info(WCHAR *buffer, unsigned len, const char *text, const unsigned *number)
{
    unsigned copied;
    pthread_mutex_lock(&lock);
    widen(buffer, len, text);
    copied = *number;
    pthread_mutex_unlock(&lock);
    return copied;
}

unsigned USI_GetErrorInfo(WCHAR *buffer, unsigned len)
{
    return error_info(buffer, len, errorText, &lastError);
}

unsigned USI_GetLastSysError(WCHAR *buffer, unsigned len)
{
    return error_info(buffer, len, sysErrorText, &lastSysError);
}

int HAM_SendCommand_Set(unsigned short len, unsigned char cmdID, unsigned char opcode, unsigned char value, unsigned timeout)
{
    if( len != 4 || opcode != 0 )
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    profile.engine[cmdID] = value;
    pthread_mutex_unlock(&lock);
    return 1;
}

int USI_GetTerminator(void)
{
    return profile.terminator;
}

int USI_SetTerminator(int terminator)
{
    if( terminator < 0 || terminator > 4 )
    {
        return 0;
    }
    profile.terminator = terminator;
    return 1;
}

int USI_GetGoodReadEcho(WCHAR *buffer, unsigned len)
{
    pthread_mutex_lock(&lock);
    copy_wide(buffer, len, profile.echoSound);
    pthread_mutex_unlock(&lock);
    return profile.echoMode;
}

int USI_SetGoodReadEcho(int echoMode, const WCHAR *sound)
{
    if( echoMode < 0 || echoMode > 2 )
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    profile.echoMode = echoMode;
    copy_wide(profile.echoSound, 64, sound);
    pthread_mutex_unlock(&lock);
    return 1;
}

int USI_SetReplaceDataChar(int enable, unsigned char oldChr, unsigned char newChr)
{
    pthread_mutex_lock(&lock);
    profile.replaceEnable = enable != 0;
    profile.replaceOld = oldChr;
    profile.replaceNew = newChr;
    pthread_mutex_unlock(&lock);
    return 1;
}

int USI_GetReplaceDataChar(unsigned char *oldChr, unsigned char *newChr)
{
    *oldChr = profile.replaceOld;
    *newChr = profile.replaceNew;
    return profile.replaceEnable;
}

int USI_SaveCurrentSettings(void)
{
    return save_profile(setting("USI_SETTINGS", "USI.settings"));
}

int USI_SaveSettingsToFile(const WCHAR *fileName)
{
    char path[1024];
    narrow(path, sizeof path, fileName);
    return save_profile(path);
}

int USI_LoadSettingsFromFile(const WCHAR *fileName, int formulaOnly)
{
    char path[1024];
    narrow(path, sizeof path, fileName);
    return load_profile(path, formulaOnly);
}

int USI_Reset(void)
{
    pthread_mutex_lock(&lock);
    defaults();
    pthread_mutex_unlock(&lock);
    return 1;
}

int Tohken_GetSettingProfileSize(void)
{
    return (int)sizeof(PROFILE);
}

/* Below version 5.17.90313 the driver is of the old kind: its settings calls take one BCRCTL, and
   it has no profile. */
static int old_kind(void)
{
    unsigned major = 0, minor = 0, build = 0;
    sscanf(setting("USI_VERSION", DEFAULT_VERSION), "%u.%u.%u", &major, &minor, &build);
    return major != 5 ? major < 5 : minor != 17 ? minor < 17 : build < 90313;
}

int Tohken_GetCurrentSettings(void *settings, int len)
{
    int ok = old_kind() || len == (int)sizeof(PROFILE);
    pthread_mutex_lock(&lock);
    if( ok )
    {
        memcpy(settings, &profile, old_kind() ? sizeof(BCRCTL) : sizeof(PROFILE));
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int Tohken_ApplySettings(const void *settings, int len)
{
    int ok = old_kind() || len == (int)sizeof(PROFILE);
    pthread_mutex_lock(&lock);
    if( ok )
    {
        memcpy(&profile, settings, old_kind() ? sizeof(BCRCTL) : sizeof(PROFILE));
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

void *Tohken_GetBCRCTLFromSettingProfile(void *settings, int len)
{
    return len == (int)sizeof(PROFILE) && !old_kind() ? &((PROFILE *)settings)->bcrctl : NULL;
}

unsigned USI_GetScannerID(void)
{
    return (unsigned)strtoul(setting("USI_SCANNER_ID", "1"), NULL, 10);
}

void USI_SetPreviewSize(const SIZE *size)
{
    previewSize = *size;
}

void USI_SetPreviewTimeout(unsigned timeout)
{
    previewTimeout = timeout;
}

void *USI_GetImageBitmap(SIZE *size)
{
    void *copy = NULL;
    unsigned width = 0, height = 0;
    pthread_mutex_lock(&lock);
    if( picture != NULL && GdipCloneImage(picture, &copy) == 0 )
    {
        GdipGetImageWidth(copy, &width);
        GdipGetImageHeight(copy, &height);
    }
    pthread_mutex_unlock(&lock);
    size->cx = (int)width;
    size->cy = (int)height;
    return copy;
}

void *USI_ResizeBitmap(void *bitmap, int cx, int cy, int keepratio)
{
    unsigned width, height;
    void *resized = NULL, *graphics;
    if( cx < 1 || cy < 1 )
    {
        return NULL;
    }
    GdipGetImageWidth(bitmap, &width);
    GdipGetImageHeight(bitmap, &height);
    if( keepratio && (long long)width * cy > (long long)height * cx )
    {
        cy = (int)((long long)height * cx / width) > 0 ? (int)((long long)height * cx / width) : 1;
    }
    else if( keepratio )
    {
        cx = (int)((long long)width * cy / height) > 0 ? (int)((long long)width * cy / height) : 1;
    }
    if( GdipCreateBitmapFromScan0(cx, cy, 0, 0x26200A, NULL, &resized) != 0 )
    {
        return NULL;
    }
    GdipGetImageGraphicsContext(resized, &graphics);
    GdipDrawImageRectI(graphics, bitmap, 0, 0, cx, cy);
    GdipDeleteGraphics(graphics);
    return resized;
}

/* .bmp, .jpg/.jpeg (quality = compression) and .tif/.tiff, by GDI+'s encoders. */
int USI_SaveImageToFile(const WCHAR *fileName, int compression)
{
    static const char *extensions[] = { ".bmp", ".jpg", ".jpeg", ".tif", ".tiff" };
    static const uint32_t encoders[] = { 0x557CF400, 0x557CF401, 0x557CF401, 0x557CF405, 0x557CF405 };
    GUID encoder = { 0, 0x1A04, 0x11D3, { 0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E } };
    uint32_t quality = (uint32_t)compression;
    EncoderParameters parameters = { 1, { { { 0x1D5BE4B5, 0xFA4A, 0x452D, { 0x9C, 0xDD, 0x5D, 0xB3, 0x51, 0x05, 0xE7, 0xEB } }, 1, 4, &quality } } };
    char path[1024];
    const char *extension;
    unsigned i;
    int ok;
    narrow(path, sizeof path, fileName);
    extension = strrchr(path, '.');
    for( i = 0; i < 5 && (extension == NULL || strcmp(extension, extensions[i]) != 0); i++ )
    {
    }
    if( i == 5 )
    {
        return 0;
    }
    encoder.Data1 = encoders[i];
    pthread_mutex_lock(&lock);
    ok = picture != NULL && GdipSaveImageToFile(picture, fileName, &encoder, encoder.Data1 == 0x557CF401 ? &parameters : NULL) == 0;
    pthread_mutex_unlock(&lock);
    return ok;
}
