/* Stand-in for the USB-CAN adapter's vendor library (ZLG ControlCAN API, ControlCAN.dll), loaded by
 * Mono as libControlCAN.so. It plays an adapter with battery packs on its bus: each transmitted
 * pack-data request (ID 0x305) queues every frame of the file named by CONTROLCAN_FRAMES
 * (one frame a line: "ID b0 b1 ... b7" in hex; blank lines and lines starting with # skipped).
 * Build: gcc -shared -fPIC -O2 -o libControlCAN.so ControlCAN.c */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <string.h>

typedef struct {
    uint32_t ID;
    uint32_t TimeStamp;
    uint8_t TimeFlag, SendType, RemoteFlag, ExternFlag, DataLen;
    uint8_t Data[8];
    uint8_t Reserved[3];
} VCI_CAN_OBJ;

typedef struct {
    uint32_t AccCode, AccMask, Reserved;
    uint8_t Filter, Timing0, Timing1, Mode;
} VCI_INIT_CONFIG;

#define QUEUE_MAX 1024

static int dev_open;
static uint32_t dev_type, dev_index, queued;
static VCI_CAN_OBJ queue[QUEUE_MAX];

static int is_open(uint32_t type, uint32_t index)
{
    return dev_open && type == dev_type && index == dev_index;
}

static FILE *open_frames(void)
{
    const char *path = getenv("CONTROLCAN_FRAMES");
    return path ? fopen(path, "r") : NULL;
}

/* Appends the file's frames to the receive queue. */
static void queue_frames(void)
{
    FILE *f = open_frames();
    char line[256];
    unsigned int v[9];
    int n, i;

    while (f && fgets(line, sizeof line, f) && queued < QUEUE_MAX) {
        n = sscanf(line, "%x %x %x %x %x %x %x %x %x",
                   &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7], &v[8]);
        if (line[0] == '#' || n < 1)
            continue;
        memset(&queue[queued], 0, sizeof(VCI_CAN_OBJ));
        queue[queued].ID = v[0];
        queue[queued].DataLen = (uint8_t)(n - 1);
        for (i = 1; i < n; i++)
            queue[queued].Data[i - 1] = (uint8_t)v[i];
        queued++;
    }
    if (f)
        fclose(f);
}

uint32_t VCI_OpenDevice(uint32_t type, uint32_t index, uint32_t reserved)
{
    FILE *f = open_frames();

    (void)reserved;
    if (!f)
        return 0;
    fclose(f);
    dev_open = 1;
    dev_type = type;
    dev_index = index;
    queued = 0;
    return 1;
}

uint32_t VCI_CloseDevice(uint32_t type, uint32_t index)
{
    if (!is_open(type, index))
        return 0;
    dev_open = 0;
    queued = 0;
    return 1;
}

uint32_t VCI_InitCAN(uint32_t type, uint32_t index, uint32_t can, VCI_INIT_CONFIG *config)
{
    (void)can; (void)config;
    return is_open(type, index);
}

uint32_t VCI_StartCAN(uint32_t type, uint32_t index, uint32_t can)
{
    (void)can;
    return is_open(type, index);
}

uint32_t VCI_ResetCAN(uint32_t type, uint32_t index, uint32_t can)
{
    (void)can;
    queued = 0;
    return is_open(type, index);
}

uint32_t VCI_GetReceiveNum(uint32_t type, uint32_t index, uint32_t can)
{
    (void)can;
    return is_open(type, index) ? queued : 0;
}

uint32_t VCI_Receive(uint32_t type, uint32_t index, uint32_t can, VCI_CAN_OBJ *buffer,
                     uint32_t length, int32_t waitMs)
{
    uint32_t n = queued < length ? queued : length;

    (void)can; (void)waitMs;
    if (!is_open(type, index) || !buffer)
        return 0;
    memcpy(buffer, queue, n * sizeof(VCI_CAN_OBJ));
    memmove(queue, queue + n, (queued - n) * sizeof(VCI_CAN_OBJ));
    queued -= n;
    return n;
}

uint32_t VCI_Transmit(uint32_t type, uint32_t index, uint32_t can, VCI_CAN_OBJ *frames,
                      uint32_t count)
{
    uint32_t i;

    (void)can;
    if (!is_open(type, index) || !frames)
        return 0;
    for (i = 0; i < count; i++)
        if (frames[i].ID == 0x305)
            queue_frames();
    return count;
}
