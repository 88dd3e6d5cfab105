/*
 * Stand-in for the WNScan coupon scanner device and its driver WNScan.dll, which can't be had here.
 * Its feeder is the folder that the environment variable WNSCAN_FEEDER names: each PGM file there
 * (P5, 8-bit, ending in .pgm) is one coupon sheet, taken in name order. No feeder folder means no
 * device. Built by the program's build into WNScan.dll beside the program.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define WT_OK 0
#define WT_ERR_NO_DEVICE 1
#define WT_ERR_NO_PAPER 2
#define WT_ERR_BAD_SHEET 3
#define SHEET_ON_SENSORS 0x1F0 /* MASK_F_SENSOR_1 .. MASK_F_SENSOR_5 */

typedef struct {
    int width;
    int height;
    int info; /* depth */
    unsigned char *pbuf;
} Image;

static int pixel_data_size = 0;
static int line_number = 0;

static const char *feeder(void)
{
    struct stat st;
    const char *dir = getenv("WNSCAN_FEEDER");
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? dir : NULL;
}

static int is_sheet(const struct dirent *entry)
{
    size_t n = strlen(entry->d_name);
    return n > 4 && strcmp(entry->d_name + n - 4, ".pgm") == 0;
}

/* Path of the first sheet in name order into path; 0 when the feeder is empty. */
static int next_sheet(const char *dir, char *path, size_t size)
{
    struct dirent **entries;
    int n = scandir(dir, &entries, is_sheet, alphasort);
    if (n > 0)
        snprintf(path, size, "%s/%s", dir, entries[0]->d_name);
    for (int i = 0; i < n; i++)
        free(entries[i]);
    if (n >= 0)
        free(entries);
    return n > 0;
}

/* Reads one P5 header number, skipping white space and # comments. */
static int read_number(FILE *f)
{
    int c, value = 0;
    while ((c = fgetc(f)) == '#' || c == ' ' || c == '\t' || c == '\r' || c == '\n')
        if (c == '#')
            while ((c = fgetc(f)) != '\n' && c != EOF);
    if (c < '0' || c > '9')
        return -1;
    for (; c >= '0' && c <= '9'; c = fgetc(f))
        value = value * 10 + c - '0';
    return value;
}

static int read_sheet(const char *path, Image *image)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return WT_ERR_BAD_SHEET;

    int result = WT_ERR_BAD_SHEET;
    int width, height, maxval;
    if (fgetc(f) == 'P' && fgetc(f) == '5' && (width = read_number(f)) > 0 && (height = read_number(f)) > 0
        && (maxval = read_number(f)) > 0 && maxval < 256) {
        image->width = width < pixel_data_size ? width : pixel_data_size;
        image->height = height < line_number ? height : line_number;
        image->info = 8;
        result = WT_OK;
        for (int y = 0; y < image->height && result == WT_OK; y++) {
            if (fread(image->pbuf + (size_t)y * image->width, 1, image->width, f) != (size_t)image->width
                || fseek(f, width - image->width, SEEK_CUR) != 0)
                result = WT_ERR_BAD_SHEET;
        }
    }
    fclose(f);
    return result;
}

const char *WT_GetLibVer(void) { return "WNScan stand-in 1.0"; }

int WT_DeviceOpen(void) { return feeder() ? WT_OK : WT_ERR_NO_DEVICE; }

int WT_DeviceClose(void) { return WT_OK; }

int WT_IsDevice(void) { return feeder() ? WT_OK : WT_ERR_NO_DEVICE; }

int WT_GetFirmwareVersion(unsigned char *version)
{
    *version = 0x10;
    return feeder() ? WT_OK : WT_ERR_NO_DEVICE;
}

int WT_GetUSBSpeed(unsigned char *speed)
{
    *speed = 0x20;
    return feeder() ? WT_OK : WT_ERR_NO_DEVICE;
}

int WT_ScannerOn(void) { return feeder() ? WT_OK : WT_ERR_NO_DEVICE; }

int WT_ScannerOff(void) { return feeder() ? WT_OK : WT_ERR_NO_DEVICE; }

int WT_SetPixelDataSize(int pixel)
{
    pixel_data_size = pixel;
    return WT_OK;
}

int WT_SetLineNumber(int lines)
{
    line_number = lines;
    return WT_OK;
}

int WT_SetUseOption(int option, int e) { return WT_OK; }

int WT_GetSerial(char *no)
{
    strcpy(no, "WNS-STANDIN-0001");
    return feeder() ? WT_OK : WT_ERR_NO_DEVICE;
}

int WT_GetStatus(int *status)
{
    char path[4096];
    const char *dir = feeder();
    if (!dir)
        return WT_ERR_NO_DEVICE;
    *status = next_sheet(dir, path, sizeof path) ? SHEET_ON_SENSORS : 0;
    return WT_OK;
}

/* Scans the waiting sheet into image_down's buffer (pixel data size x line number bytes) and ejects it. */
int WT_ScanSelectBuf(Image *image_down, void *e, int select)
{
    char path[4096];
    const char *dir = feeder();
    if (!dir)
        return WT_ERR_NO_DEVICE;
    if (!next_sheet(dir, path, sizeof path))
        return WT_ERR_NO_PAPER;
    int result = read_sheet(path, image_down);
    remove(path);
    return result;
}
