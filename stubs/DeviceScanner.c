/* Stand-in for the native DeviceScanner.dll, which drives a network adapter and the servo
 * controllers and slave devices on it. It scans no network: the bus is a plain text file named by
 * the environment variable DEVICESCANNER_BUS, read at each call, one device a line:
 *     controller NAME MAJOR MINOR BUILD CONTROL_PERIOD MAX_PPC
 *     slave VENDOR_ID PRODUCT_ID
 * Numbers are decimal or 0x hex; NAME is up to 11 characters. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ScanResult in Scanner.cs */
enum { Success = 0, InitializeDeviceError = 4 };

/* Scanner.cs allocates room for this many controllers (MaxControllerCount). */
#define MaxControllerCount 8

/* Same layout as ControllerInfo and SlaveInfo in Scanner.cs. */
typedef struct
{
    uint8_t BusNo;
    char Name[12];
    uint8_t FirmwareMajorVersion;
    uint16_t ControlPeriod;
    uint16_t MaxPPC;
    uint8_t FirmwareMinorVersion;
    uint8_t FirmwareBuildNo;
} ControllerInfo;

typedef struct
{
    int32_t VendorID;
    int32_t ProductID;
} SlaveInfo;

_Static_assert(sizeof(ControllerInfo) == 20, "ControllerInfo layout");
_Static_assert(sizeof(SlaveInfo) == 8, "SlaveInfo layout");

static long Number(const char *text)
{
    return strtol(text, NULL, strncmp(text, "0x", 2) == 0 || strncmp(text, "0X", 2) == 0 ? 16 : 10);
}

int Scan(ControllerInfo *controllerInfos, int *controllerCount,
         SlaveInfo *slaveInfos, int *slaveCount, int maxSlaveCount, int busNo)
{
    *controllerCount = 0;
    *slaveCount = 0;

    const char *path = getenv("DEVICESCANNER_BUS");
    FILE *bus = path ? fopen(path, "r") : NULL;
    if (!bus)
    {
        return InitializeDeviceError;
    }

    char line[256];
    while (fgets(line, sizeof line, bus))
    {
        char name[12], a[32], b[32], c[32], d[32], e[32];
        if (sscanf(line, " controller %11s %31s %31s %31s %31s %31s", name, a, b, c, d, e) == 6)
        {
            if (*controllerCount < MaxControllerCount)
            {
                ControllerInfo *info = &controllerInfos[(*controllerCount)++];
                memset(info, 0, sizeof *info);
                info->BusNo = (uint8_t)busNo;
                strcpy(info->Name, name);
                info->FirmwareMajorVersion = (uint8_t)Number(a);
                info->FirmwareMinorVersion = (uint8_t)Number(b);
                info->FirmwareBuildNo = (uint8_t)Number(c);
                info->ControlPeriod = (uint16_t)Number(d);
                info->MaxPPC = (uint16_t)Number(e);
            }
        }
        else if (sscanf(line, " slave %31s %31s", a, b) == 2)
        {
            if (*slaveCount < maxSlaveCount)
            {
                SlaveInfo *info = &slaveInfos[(*slaveCount)++];
                info->VendorID = (int32_t)Number(a);
                info->ProductID = (int32_t)Number(b);
            }
        }
    }

    fclose(bus);
    return Success;
}
