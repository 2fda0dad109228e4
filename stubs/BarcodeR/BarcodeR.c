/*
 * STAND-IN for the vendor's native barcode engine BarcodeR.dll, which cannot be had here.
 * Built to libBarcodeR.so, which Mono loads for "BarcodeR.dll" when it lies beside the assembly.
 * It exports the functions that src/LanteTro.BarcodeReader.cs calls. It reads images with
 * libgdiplus and hands decoding to zbar; Code 39 full ASCII and the Code 39 and 2 of 5 check
 * characters are done here. C# bool crosses as a 4-byte int, strings as UTF-8.
 *
 * Defaults of a new instance: every Read* flag on, MultipleRead on, OnlyNumeric off,
 * ScanDirection 15, ScanInterval 1, ThresholdLevel 0 (automatic), MinLength and MaxLength 0
 * (no limit), ScanPageNo 0 (every page), checksums 0, other options 0, no scan rectangle
 * (whole image).
 *
 * Only kept, with no effect on a scan: ReadCode11, ReadCode25Industrial, Code11Checksum and
 * AllowDuplicateValues (no served package reads Code 11 or Industrial 2 of 5), and MinMatching,
 * PrefMatching, MinSeparation, QuietZoneSize, SkewTolerance and OverSampling (zbar has no such
 * setting). fSetRegisterCode has no key and accepts none: it always refuses.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <iconv.h>
#include <zbar.h>

/* The part of the GDI+ flat API (libgdiplus) used here; libgdiplus ships no header. */
typedef struct { uint32_t version; void *debug_cb; int no_thread, no_codecs; } GdiplusStartupInput;
typedef struct { int x, y, width, height; } GpRect;
/* libgdiplus keeps private fields after BitmapData's public ones: "more" gives them room. */
typedef struct { uint32_t width, height; int stride, format; uint8_t *scan0; uintptr_t reserved; char more[128]; } BitmapData;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipLoadImageFromFile(const uint16_t *filename, void **image);
int GdipDisposeImage(void *image);
int GdipGetImageWidth(void *image, uint32_t *width);
int GdipGetImageHeight(void *image, uint32_t *height);
int GdipImageGetFrameDimensionsList(void *image, GUID *ids, uint32_t count);
int GdipImageGetFrameCount(void *image, const GUID *id, uint32_t *count);
int GdipImageSelectActiveFrame(void *image, const GUID *id, uint32_t index);
int GdipBitmapLockBits(void *bitmap, const GpRect *rect, uint32_t flags, int format, BitmapData *data);
int GdipBitmapUnlockBits(void *bitmap, BitmapData *data);
#define ImageLockModeRead 1
#define PixelFormat32bppARGB 0x26200A

enum { _CODABAR = 1, _CODE128 = 3, _CODE25_INTERLEAVED = 4, _CODE39 = 6, _CODE39_EXTENDED = 7,
       _CODE93 = 8, _EAN13 = 12, _EAN8 = 15, _UPCA = 43, _UPCE = 46 };

typedef struct { char *data; int type, direction, left, top, right, bottom, page; } Result;

typedef struct {
    int ThresholdLevel, ScanDirection, ScanInterval, MinMatching, PrefMatching, MinSeparation,
        QuietZoneSize, SkewTolerance, MaxLength, MinLength, ScanPageNo, OverSampling,
        MultipleRead, OnlyNumeric, AllowDuplicateValues, ReadCodabar, ReadCode11, ReadCode128,
        ReadCode25Interleaved, ReadCode25Industrial, ReadCode39, ReadCode39Extended, ReadCode93,
        ReadEAN13, ReadEAN8, ReadUPCA, ReadUPCE, Code11Checksum, Code25Checksum, Code39Checksum;
    int hasRect, rectLeft, rectTop, rectRight, rectBottom, rectMode;
    Result *results;
    int count;
} Reader;

#define OPTION(name) \
    int fGet##name(Reader *r) { return r->name; } \
    int fSet##name(Reader *r, int value) { r->name = value; return 1; }
OPTION(ThresholdLevel) OPTION(ScanDirection) OPTION(ScanInterval) OPTION(MinMatching)
OPTION(PrefMatching) OPTION(MinSeparation) OPTION(QuietZoneSize) OPTION(SkewTolerance)
OPTION(MaxLength) OPTION(MinLength) OPTION(ScanPageNo) OPTION(OverSampling) OPTION(MultipleRead)
OPTION(OnlyNumeric) OPTION(AllowDuplicateValues) OPTION(ReadCodabar) OPTION(ReadCode11)
OPTION(ReadCode128) OPTION(ReadCode25Interleaved) OPTION(ReadCode25Industrial) OPTION(ReadCode39)
OPTION(ReadCode39Extended) OPTION(ReadCode93) OPTION(ReadEAN13) OPTION(ReadEAN8) OPTION(ReadUPCA)
OPTION(ReadUPCE) OPTION(Code11Checksum) OPTION(Code25Checksum) OPTION(Code39Checksum)

static void ClearResults(Reader *r)
{
    for (int i = 0; i < r->count; i++) free(r->results[i].data);
    free(r->results);
    r->results = NULL;
    r->count = 0;
}

Reader *fCreateReaderInstance(void)
{
    Reader *r = calloc(1, sizeof(Reader));
    r->ReadCodabar = r->ReadCode11 = r->ReadCode128 = r->ReadCode25Interleaved =
        r->ReadCode25Industrial = r->ReadCode39 = r->ReadCode39Extended = r->ReadCode93 =
        r->ReadEAN13 = r->ReadEAN8 = r->ReadUPCA = r->ReadUPCE = 1;
    r->MultipleRead = 1;
    r->ScanDirection = 15;
    r->ScanInterval = 1;
    return r;
}

void fDestroyReaderInstance(Reader *r)
{
    ClearResults(r);
    free(r);
}

int fSetRegisterCode(Reader *r, const char *code)
{
    return 0;
}

int fSetScanRect(Reader *r, int left, int top, int right, int bottom, int mode)
{
    if (right <= left || bottom <= top) return 0;
    r->hasRect = 1;
    r->rectLeft = left; r->rectTop = top; r->rectRight = right; r->rectBottom = bottom;
    r->rectMode = mode;
    return 1;
}

static const char CODE39_CHARS[] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

/* Checks and, with _CHECKSUM_AND_HIDE (1), removes the last character; 0 when it is wrong. */
static int ApplyChecksum(char *data, int mode, int isCode39)
{
    int n = strlen(data), sum = 0;
    if (mode == 0) return 1;
    if (n < 2) return 0;
    for (int i = 0; i < n - 1; i++) {
        if (isCode39) sum += strchr(CODE39_CHARS, data[i]) - CODE39_CHARS;
        else sum += (data[i] - '0') * ((n - 2 - i) % 2 == 0 ? 3 : 1);
    }
    char check = isCode39 ? CODE39_CHARS[sum % 43] : '0' + (10 - sum % 10) % 10;
    if (data[n - 1] != check) return 0;
    if (mode == 1) data[n - 1] = 0;
    return 1;
}

/* Code 39 full ASCII: $, %, / or + and a letter stand for one character. Returns the pairs found. */
static int DecodeFullAscii(char *data)
{
    static const char PERCENT[] = "\x1b\x1c\x1d\x1e\x1f;<=>?[\\]^_{|}~\x7f\0@`\x7f\x7f\x7f";
    int pairs = 0;
    char *out = data;
    for (char *in = data; *in; in++) {
        char c = in[0], next = in[1];
        if (next >= 'A' && next <= 'Z' && strchr("$%/+", c) && (c != '/' || next <= 'O' || next == 'Z')) {
            int k = next - 'A';
            if (c == '$') *out++ = k + 1;
            else if (c == '+') *out++ = 'a' + k;
            else if (c == '/') *out++ = next == 'Z' ? ':' : '!' + k;
            else *out++ = PERCENT[k];
            in++;
            pairs++;
        }
        else *out++ = c;
    }
    *out = 0;
    return pairs;
}

static void AddResult(Reader *r, const zbar_symbol_t *sym, int offsetX, int offsetY, int page)
{
    static const int DIRECTIONS[] = { 1, 4, 2, 8 };
    zbar_symbol_type_t symType = zbar_symbol_get_type(sym);
    char *data = strdup(zbar_symbol_get_data(sym));
    int type = 0, keep = 1, orientation = zbar_symbol_get_orientation(sym);
    switch (symType) {
    case ZBAR_CODABAR: type = _CODABAR; break;
    case ZBAR_CODE128: type = _CODE128; break;
    case ZBAR_I25: type = _CODE25_INTERLEAVED; keep = ApplyChecksum(data, r->Code25Checksum, 0); break;
    case ZBAR_CODE93: type = _CODE93; break;
    case ZBAR_EAN13: type = _EAN13; break;
    case ZBAR_EAN8: type = _EAN8; break;
    case ZBAR_UPCA: type = _UPCA; break;
    case ZBAR_UPCE: type = _UPCE; break;
    case ZBAR_CODE39:
        type = _CODE39;
        keep = ApplyChecksum(data, r->Code39Checksum, 1);
        if (keep && r->ReadCode39Extended && (DecodeFullAscii(data) > 0 || !r->ReadCode39))
            type = _CODE39_EXTENDED;
        break;
    default: break;
    }
    int length = strlen(data);
    if (r->OnlyNumeric && strspn(data, "0123456789") != (size_t)length) keep = 0;
    if ((r->MinLength > 0 && length < r->MinLength) || (r->MaxLength > 0 && length > r->MaxLength)) keep = 0;
    int direction = orientation >= 0 && orientation < 4 ? DIRECTIONS[orientation] : 0;
    if (!(direction & r->ScanDirection)) keep = 0;
    if (!r->MultipleRead && r->count > 0) keep = 0;
    if (!keep) { free(data); return; }

    Result *res;
    r->results = realloc(r->results, (r->count + 1) * sizeof(Result));
    res = &r->results[r->count++];
    res->data = data;
    res->type = type;
    res->direction = direction;
    res->page = page;
    res->left = res->top = INT32_MAX;
    res->right = res->bottom = INT32_MIN;
    for (unsigned i = 0; i < zbar_symbol_get_loc_size(sym); i++) {
        int x = zbar_symbol_get_loc_x(sym, i) + offsetX, y = zbar_symbol_get_loc_y(sym, i) + offsetY;
        if (x < res->left) res->left = x;
        if (x > res->right) res->right = x;
        if (y < res->top) res->top = y;
        if (y > res->bottom) res->bottom = y;
    }
}

/* Decodes a whole-image 8-bit grey buffer (freed here) within the scan rectangle. */
static void ScanGrey(Reader *r, uint8_t *grey, int width, int height, int page)
{
    int left = 0, top = 0, right = width, bottom = height;
    if (r->hasRect) {
        int scaleX = r->rectMode == 1 ? width : 100, scaleY = r->rectMode == 1 ? height : 100;
        left = r->rectLeft * scaleX / 100; top = r->rectTop * scaleY / 100;
        right = r->rectRight * scaleX / 100; bottom = r->rectBottom * scaleY / 100;
        if (left < 0) left = 0;
        if (top < 0) top = 0;
        if (right > width) right = width;
        if (bottom > height) bottom = height;
    }
    int w = right - left, h = bottom - top;
    if (w <= 0 || h <= 0) { free(grey); return; }
    uint8_t *part = malloc((size_t)w * h);
    for (int y = 0; y < h; y++) {
        for (int x = 0; x < w; x++) {
            uint8_t v = grey[(size_t)(top + y) * width + left + x];
            if (r->ThresholdLevel > 0) v = v < r->ThresholdLevel ? 0 : 255;
            part[(size_t)y * w + x] = v;
        }
    }
    free(grey);

    zbar_image_scanner_t *scanner = zbar_image_scanner_create();
    zbar_image_scanner_set_config(scanner, 0, ZBAR_CFG_ENABLE, 0);
    zbar_image_scanner_set_config(scanner, ZBAR_CODABAR, ZBAR_CFG_ENABLE, r->ReadCodabar);
    zbar_image_scanner_set_config(scanner, ZBAR_CODE128, ZBAR_CFG_ENABLE, r->ReadCode128);
    zbar_image_scanner_set_config(scanner, ZBAR_I25, ZBAR_CFG_ENABLE, r->ReadCode25Interleaved);
    zbar_image_scanner_set_config(scanner, ZBAR_CODE39, ZBAR_CFG_ENABLE, r->ReadCode39 || r->ReadCode39Extended);
    zbar_image_scanner_set_config(scanner, ZBAR_CODE93, ZBAR_CFG_ENABLE, r->ReadCode93);
    zbar_image_scanner_set_config(scanner, ZBAR_EAN13, ZBAR_CFG_ENABLE, r->ReadEAN13);
    zbar_image_scanner_set_config(scanner, ZBAR_EAN8, ZBAR_CFG_ENABLE, r->ReadEAN8);
    zbar_image_scanner_set_config(scanner, ZBAR_UPCA, ZBAR_CFG_ENABLE, r->ReadUPCA);
    zbar_image_scanner_set_config(scanner, ZBAR_UPCE, ZBAR_CFG_ENABLE, r->ReadUPCE);
    zbar_image_scanner_set_config(scanner, 0, ZBAR_CFG_X_DENSITY, r->ScanInterval);
    zbar_image_scanner_set_config(scanner, 0, ZBAR_CFG_Y_DENSITY, r->ScanInterval);
    zbar_image_t *image = zbar_image_create();
    zbar_image_set_format(image, zbar_fourcc('Y', '8', '0', '0'));
    zbar_image_set_size(image, w, h);
    zbar_image_set_data(image, part, (unsigned long)w * h, NULL);
    zbar_scan_image(scanner, image);
    for (const zbar_symbol_t *sym = zbar_image_first_symbol(image); sym; sym = zbar_symbol_next(sym))
        AddResult(r, sym, left, top, page);
    zbar_image_destroy(image);
    zbar_image_scanner_destroy(scanner);
    free(part);
}

static uint8_t Grey(const uint8_t *bgr)
{
    return (uint8_t)((bgr[2] * 299 + bgr[1] * 587 + bgr[0] * 114) / 1000);
}

/* Scans the active frame of a GDI+ bitmap. */
static void ScanGdipBitmap(Reader *r, void *bitmap, int page)
{
    uint32_t width = 0, height = 0;
    BitmapData data;
    GdipGetImageWidth(bitmap, &width);
    GdipGetImageHeight(bitmap, &height);
    GpRect rect = { 0, 0, (int)width, (int)height };
    if (GdipBitmapLockBits(bitmap, &rect, ImageLockModeRead, PixelFormat32bppARGB, &data) != 0) return;
    uint8_t *grey = malloc((size_t)width * height);
    for (uint32_t y = 0; y < height; y++)
        for (uint32_t x = 0; x < width; x++)
            grey[(size_t)y * width + x] = Grey(data.scan0 + (size_t)y * data.stride + x * 4);
    GdipBitmapUnlockBits(bitmap, &data);
    ScanGrey(r, grey, width, height, page);
}

static void StartGdiplus(void)
{
    static int started;
    uintptr_t token;
    GdiplusStartupInput input = { 1, NULL, 0, 0 };
    if (!started) started = GdiplusStartup(&token, &input, NULL) == 0;
}

int fScanBarcodeFromFile(Reader *r, const char *filename)
{
    void *image = NULL;
    size_t inLeft = strlen(filename), outLeft = (inLeft + 1) * 2;
    uint16_t *wide = calloc(inLeft + 1, 2);
    char *in = (char *)filename, *out = (char *)wide;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    ClearResults(r);
    StartGdiplus();
    int status = GdipLoadImageFromFile(wide, &image);
    free(wide);
    if (status != 0) return -1;

    GUID dimension;
    uint32_t frames = 1;
    if (GdipImageGetFrameDimensionsList(image, &dimension, 1) != 0 ||
        GdipImageGetFrameCount(image, &dimension, &frames) != 0)
        frames = 1;
    for (uint32_t page = 1; page <= frames; page++) {
        if (r->ScanPageNo != 0 && (uint32_t)r->ScanPageNo != page) continue;
        if (frames > 1) GdipImageSelectActiveFrame(image, &dimension, page - 1);
        ScanGdipBitmap(r, image, page);
    }
    GdipDisposeImage(image);
    return r->count;
}

int fScanBarcodeFromBitmap(Reader *r, void *hBitmap)
{
    ClearResults(r);
    StartGdiplus();
    ScanGdipBitmap(r, hBitmap, 1);
    return r->count;
}

/* hDIB points to a packed DIB: BITMAPINFOHEADER, colour table, rows padded to 4 bytes. */
int fScanBarcodeFromHandle(Reader *r, const uint8_t *hDIB)
{
    ClearResults(r);
    if (hDIB == NULL) return -1;
    int32_t headerSize, width, height;
    uint16_t bits;
    uint32_t compression, colours;
    memcpy(&headerSize, hDIB, 4);
    memcpy(&width, hDIB + 4, 4);
    memcpy(&height, hDIB + 8, 4);
    memcpy(&bits, hDIB + 14, 2);
    memcpy(&compression, hDIB + 16, 4);
    memcpy(&colours, hDIB + 32, 4);
    if (compression != 0 || width <= 0 || height == 0 || (bits != 1 && bits != 8 && bits != 24 && bits != 32))
        return -1;
    if (bits > 8) colours = 0;
    else if (colours == 0) colours = 1u << bits;
    const uint8_t *palette = hDIB + headerSize, *pixels = palette + colours * 4;
    int rows = height < 0 ? -height : height;
    size_t stride = ((size_t)width * bits + 31) / 32 * 4;
    uint8_t *grey = malloc((size_t)width * rows);
    for (int y = 0; y < rows; y++) {
        const uint8_t *row = pixels + stride * (height > 0 ? rows - 1 - y : y);
        for (int x = 0; x < width; x++) {
            const uint8_t *bgr;
            if (bits == 1) bgr = palette + 4 * ((row[x / 8] >> (7 - x % 8)) & 1);
            else if (bits == 8) bgr = palette + 4 * row[x];
            else bgr = row + x * (bits / 8);
            grey[(size_t)y * width + x] = Grey(bgr);
        }
    }
    ScanGrey(r, grey, width, rows, 1);
    return r->count;
}

int fGetBarcodeString(Reader *r, int index, int bufferSize, char *buffer)
{
    if (index < 0 || index >= r->count || bufferSize <= 0) return 0;
    int n = strlen(r->results[index].data);
    if (n > bufferSize - 1) n = bufferSize - 1;
    memcpy(buffer, r->results[index].data, n);
    buffer[n] = 0;
    return n;
}

int fGetBarcodePosition(Reader *r, int index, int *left, int *top, int *right, int *bottom)
{
    if (index < 0 || index >= r->count) return 0;
    *left = r->results[index].left; *top = r->results[index].top;
    *right = r->results[index].right; *bottom = r->results[index].bottom;
    return 1;
}

int fGetBarcodeType(Reader *r, int index)
{
    return index >= 0 && index < r->count ? r->results[index].type : 0;
}

int fGetBarcodeDirection(Reader *r, int index)
{
    return index >= 0 && index < r->count ? r->results[index].direction : 0;
}

int fGetBarcodePageNo(Reader *r, int index)
{
    return index >= 0 && index < r->count ? r->results[index].page : 0;
}

/* UPC-E (6 digits; 7 with number system 0 or 1 first; 8 with the check digit) to EAN-13. */
char *fConvertUPCEToEAN13(Reader *r, const char *upce)
{
    char *ean = calloc(14, 1);
    int n = upce ? strlen(upce) : 0;
    if (n < 6 || n > 8 || strspn(upce, "0123456789") != (size_t)n || (n > 6 && upce[0] > '1'))
        return ean;
    const char *d = n == 6 ? upce : upce + 1;
    char numberSystem = n == 6 ? '0' : upce[0], last = d[5];
    if (last <= '2') snprintf(ean, 14, "0%c%.2s%c0000%.3s", numberSystem, d, last, d + 2);
    else if (last == '3') snprintf(ean, 14, "0%c%.3s00000%.2s", numberSystem, d, d + 3);
    else if (last == '4') snprintf(ean, 14, "0%c%.4s00000%c", numberSystem, d, d[4]);
    else snprintf(ean, 14, "0%c%.5s0000%c", numberSystem, d, last);
    int sum = 0;
    for (int i = 1; i < 12; i++) sum += (ean[i] - '0') * (i % 2 == 1 ? 3 : 1);
    ean[12] = '0' + (10 - sum % 10) % 10;
    return ean;
}
