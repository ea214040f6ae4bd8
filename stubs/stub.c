/* Stand-in for Windows' setupapi, advapi32 and user32, ST's STDFU, STDFUPRT and STDFUFiles, and
 * the USB bus (the file USB_DEVICES) and the STM32 board (its flash the file DFU_FLASH) behind them */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef uint8_t BYTE;

#define NOERROR 0x12340000u
#define BADPARAMETER 0x12345008u
#define BASE 0x08000000u
#define FLASH_SIZE (128 * 1024)
#define SECTOR 1024

struct devinfo { DWORD cbSize; BYTE classGuid[16]; uintptr_t devInst, reserved; };
struct ifdata { DWORD cbSize; BYTE classGuid[16]; DWORD flags; uintptr_t reserved; };

static char paths[32][300], ports[32][32];
static int count;

static const char *setting(const char *name, const char *fallback)
{
    return getenv(name) ? getenv(name) : fallback;
}

static void read_bus(void)
{
    FILE *f = fopen(setting("USB_DEVICES", "usb-devices.txt"), "r");
    char line[400];
    count = 0;
    while (f && count < 32 && fgets(line, sizeof line, f))
    {
        ports[count][0] = 0;
        if (sscanf(line, "%299s %31s", paths[count], ports[count]) >= 1)
            count++;
    }
    if (f)
        fclose(f);
}

void *SetupDiGetClassDevs(void *guid, unsigned enumerator, void *parent, DWORD flags)
{
    read_bus();
    return (void *)1;
}

int SetupDiEnumDeviceInterfaces(void *set, unsigned info, void *guid, DWORD index, struct ifdata *data)
{
    data->reserved = index + 1;
    errno = 259; /* ERROR_NO_MORE_ITEMS */
    return index < (DWORD)count;
}

int SetupDiGetDeviceInterfaceDetail(void *set, struct ifdata *data, char *detail, DWORD size, DWORD *required, struct devinfo *info)
{
    const char *path = paths[data->reserved - 1];
    *required = 4 + strlen(path) + 1;
    info->devInst = data->reserved;
    errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
    return detail && size >= *required && strcpy(detail + 4, path);
}

/* \\?\USB#VID_0483&PID_DF11#0001#{guid} has the instance id USB\VID_0483&PID_DF11\0001 */
int CM_Get_Device_ID(uintptr_t devInst, char *buffer, int length, int flags)
{
    snprintf(buffer, length, "%s", paths[devInst - 1] + 4);
    for (char *c = buffer; (c = strchr(c, '#'));)
        *c = c == strrchr(c, '#') ? 0 : '\\';
    return 0;
}

uintptr_t SetupDiOpenDevRegKey(void *set, struct devinfo *info, DWORD scope, DWORD profile, DWORD keyType, DWORD access)
{
    return info->devInst;
}

int RegQueryValueEx(uintptr_t key, const char *name, int reserved, DWORD *type, char *data, DWORD *size)
{
    if (strcmp(name, "PortName") || !*ports[key - 1])
        return 2; /* ERROR_FILE_NOT_FOUND */
    strcpy(data, ports[key - 1]);
    return 0;
}

int RegCloseKey(void *key)
{
    return 0;
}

void *RegisterDeviceNotification(void *window, void *filter, DWORD flags)
{
    return (void *)1;
}

#pragma pack(push, 1)
typedef struct { BYTE bStatus, bwPollTimeout[3], bState, iString; } DFUSTATUS;
typedef struct { DWORD dwStartAddress, dwAliasedAddress, dwSectorIndex, dwSectorSize; BYTE bSectorType; int UseForOperation; } MAPPINGSECTOR;
typedef struct { BYTE nAlternate; char Name[260]; DWORD NbSectors; MAPPINGSECTOR *pSectors; } MAPPING;
typedef struct
{
    BYTE DfuGUID[16], AppGUID[16];
    int Operation, bDontSendFFTransfersForUpgrade;
    void *hImage;
    char szDevLink[260];
    DWORD dwTag;
    BYTE Percent;
    uint16_t wTransferSize;
    DFUSTATUS LastDFUStatus;
    DWORD CurrentRequest, CurrentNBlock, CurrentLength, CurrentAddress, CurrentImageElement, ErrorCode;
    void *hDevice;
} DFUThreadContext;
#pragma pack(pop)

enum { dfuIDLE = 2, dfuDNLOAD_SYNC, dfuDNBUSY, dfuDNLOAD_IDLE, dfuMANIFEST_SYNC, dfuMANIFEST, dfuERROR = 10 };
enum { OPERATION_ERASE = 3 };

/* A link opens only when it is a listed board in DFU mode */
static int is_board(const char *link)
{
    read_bus();
    for (int i = 0; i < count; i++)
        if (link && !strcasecmp(paths[i], link) && strcasestr(link, "vid_0483&pid_df11"))
            return 1;
    return 0;
}

/* STDFU: the one board's DfuSe set-address and leave requests */
static struct { BYTE state, status; DWORD address; } board;

DWORD STDFU_Open(const char *path, void **handle)
{
    if (!is_board(path))
        return BADPARAMETER;
    board.state = dfuIDLE;
    board.status = 0;
    *handle = &board;
    return NOERROR;
}

DWORD STDFU_Close(void **handle)
{
    *handle = NULL;
    return NOERROR;
}

DWORD STDFU_Dnload(void **handle, const BYTE *buffer, DWORD length, uint16_t block)
{
    if (length == 0)
        board.state = dfuMANIFEST_SYNC;
    else if (block == 0 && length == 5 && buffer[0] == 0x21)
    {
        board.address = buffer[1] | buffer[2] << 8 | buffer[3] << 16 | (DWORD)buffer[4] << 24;
        board.state = dfuDNLOAD_SYNC;
    }
    else
        return BADPARAMETER;
    return NOERROR;
}

DWORD STDFU_Getstatus(void **handle, DFUSTATUS *status)
{
    if (board.state == dfuDNLOAD_SYNC || board.state == dfuMANIFEST_SYNC)
        board.state++;
    else if (board.state == dfuDNBUSY && board.address - BASE < FLASH_SIZE)
        board.state = dfuDNLOAD_IDLE;
    else if (board.state == dfuDNBUSY)
    {
        board.state = dfuERROR;
        board.status = 1; /* errTARGET */
    }
    *status = (DFUSTATUS){ board.status, { 0 }, board.state };
    return NOERROR;
}

/* STDFUFiles: an image is a list of elements of contiguous data */
struct element { DWORD address, size; BYTE *data; };
struct image { int count; struct element *elements; };

static void append(struct image *im, DWORD address, const BYTE *data, DWORD size)
{
    struct element *e = im->count ? &im->elements[im->count - 1] : NULL;
    if (!e || e->address + e->size != address)
    {
        im->elements = realloc(im->elements, ++im->count * sizeof *e);
        e = &im->elements[im->count - 1];
        *e = (struct element){ address, 0, NULL };
    }
    e->data = realloc(e->data, e->size + size);
    memcpy(e->data + e->size, data, size);
    e->size += size;
}

DWORD STDFUFILES_DestroyImage(struct image **handle)
{
    for (int i = 0; i < (*handle)->count; i++)
        free((*handle)->elements[i].data);
    free((*handle)->elements);
    free(*handle);
    *handle = NULL;
    return NOERROR;
}

/* Intel HEX: data (00), end of file (01) and extended linear address (04) records */
DWORD STDFUFILES_ImageFromFile(const char *path, struct image **handle, BYTE alternate)
{
    FILE *f = fopen(path, "r");
    char line[600];
    BYTE r[300];
    DWORD upper = 0, result = NOERROR;
    *handle = calloc(1, sizeof **handle);
    while (f && fgets(line, sizeof line, f) && result == NOERROR)
    {
        unsigned n = 0, value, sum = 0;
        if (line[0] != ':')
            continue;
        for (char *p = line + 1; n < 300 && sscanf(p, "%2x", &value) == 1; p += 2)
            sum += r[n++] = value;
        if (n < 5 || n != r[0] + 5u || (sum & 0xFF) || (r[3] > 1 && (r[3] != 4 || r[0] != 2)))
            result = BADPARAMETER;
        else if (r[3] == 0)
            append(*handle, upper + (r[1] << 8 | r[2]), r + 4, r[0]);
        else if (r[3] == 1)
            break;
        else
            upper = (DWORD)(r[4] << 8 | r[5]) << 16;
    }
    if (f)
        fclose(f);
    if (!f || result != NOERROR)
        STDFUFILES_DestroyImage(handle);
    return f ? result : BADPARAMETER;
}

DWORD STDFUFILES_GetImageSize(struct image *im)
{
    DWORD size = 0;
    for (int i = 0; i < im->count; i++)
        size += im->elements[i].size;
    return size;
}

DWORD STDFUFILES_DuplicateImage(struct image *source, struct image **copy)
{
    *copy = calloc(1, sizeof **copy);
    for (int i = 0; i < source->count; i++)
        append(*copy, source->elements[i].address, source->elements[i].data, source->elements[i].size);
    return NOERROR;
}

DWORD STDFUFILES_FilterImageForOperation(struct image *im, MAPPING *mapping, DWORD operation, int truncateLeadFF)
{
    MAPPINGSECTOR *last = mapping->pSectors + mapping->NbSectors - 1;
    for (struct element *e = im->elements; e < im->elements + im->count; e++)
        if (e->address < mapping->pSectors->dwStartAddress || e->address + e->size > last->dwStartAddress + last->dwSectorSize)
            return BADPARAMETER;
    return NOERROR;
}

/* STDFUPRT: the board's one mapping, and one operation at a time, a step each status query */
DWORD STDFUPRT_CreateMappingFromDevice(const char *link, MAPPING **mappings, DWORD *count)
{
    MAPPING *m;
    if (!is_board(link))
        return BADPARAMETER;
    m = calloc(1, sizeof *m);
    strcpy(m->Name, "Internal Flash");
    m->NbSectors = FLASH_SIZE / SECTOR;
    m->pSectors = calloc(m->NbSectors, sizeof(MAPPINGSECTOR));
    for (DWORD i = 0; i < m->NbSectors; i++)
        m->pSectors[i] = (MAPPINGSECTOR){ BASE + i * SECTOR, BASE + i * SECTOR, i, SECTOR };
    *mappings = m;
    *count = 1;
    return NOERROR;
}

DWORD STDFUPRT_DestroyMapping(MAPPING **mappings)
{
    free((*mappings)->pSectors);
    free(*mappings);
    *mappings = NULL;
    return NOERROR;
}

/* A step erases one sector (data NULL) or writes one transfer of at most a sector */
struct step { DWORD address, size; const BYTE *data; };
static struct { DWORD code, done, count; struct step *steps; DFUThreadContext context; } op;

DWORD STDFUPRT_LaunchOperation(DFUThreadContext *context, DWORD *code)
{
    struct image *im = context->hImage;
    op.count = op.done = 0;
    int erase = context->Operation == OPERATION_ERASE;
    for (struct element *e = im->elements; e < im->elements + im->count; e++)
        for (DWORD a = erase ? e->address & ~(SECTOR - 1u) : e->address, end = e->address + e->size; a < end; a += SECTOR)
        {
            op.steps = realloc(op.steps, ++op.count * sizeof(struct step));
            op.steps[op.count - 1] = erase ? (struct step){ a, SECTOR, NULL } : (struct step){ a, end - a < SECTOR ? end - a : SECTOR, e->data + (a - e->address) };
        }
    op.context = *context;
    op.context.Percent = op.count ? 0 : 100;
    *code = ++op.code;
    return NOERROR;
}

DWORD STDFUPRT_GetOperationStatus(DWORD code, DFUThreadContext *context)
{
    struct step *s = op.steps + op.done;
    FILE *f;
    if (code != op.code)
        return BADPARAMETER;
    *context = op.context;
    if (op.done == op.count)
        return NOERROR;
    /* the flash file, filled up with 0xFF where missing or short */
    if (!(f = fopen(setting("DFU_FLASH", "flash.bin"), "r+b")) && !(f = fopen(setting("DFU_FLASH", "flash.bin"), "w+b")))
        return BADPARAMETER;
    fseek(f, 0, SEEK_END);
    for (long i = ftell(f); i < FLASH_SIZE; i++)
        fputc(0xFF, f);
    fseek(f, s->address - BASE, SEEK_SET);
    for (DWORD i = 0; i < s->size; i++)
        fputc(s->data ? s->data[i] : 0xFF, f);
    fclose(f);
    op.context.Percent = ++op.done * 100 / op.count;
    *context = op.context;
    return NOERROR;
}

DWORD STDFUPRT_StopOperation(DWORD code, DFUThreadContext *context)
{
    *context = op.context;
    op.count = op.done;
    return NOERROR;
}
