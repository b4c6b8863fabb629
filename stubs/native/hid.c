/* Stand-in for Windows' hid.dll, setupapi.dll and kernel32's CreateFile (not the real ones): only the
 * calls HIDReader makes. It presents one simulated GALNEREL HID reader (device path with vid_20db and
 * pid_0013) while bit 0x40 of its config register 0 is set (HID mode), and none when the environment
 * variable HID_READERS is 0. The reader answers the 9-byte feature reports HIDReader sends: 0x01 set a
 * config register (status 0, or 3 "illegal access" for registers from 0x80), 0x02 get a config
 * register, 0x07 serial number and firmware version, 0x00 0xFA reset. Built as libhid.dll.so, with
 * libsetupapi.dll.so and libkernel32.dll.so linked to it. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static const char device_path[] = "\\\\?\\hid#vid_20db&pid_0013#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
static unsigned char config[256] = { 0x40 };
static const uint32_t serial_number = 20240815;
static const unsigned char firmware_major = 2, firmware_minor = 7;
static unsigned char answer[9];

typedef struct { int32_t cbSize; unsigned char guid[16]; int32_t flags; intptr_t reserved; } SP_DEVICE_INTERFACE_DATA;

static int present(void)
{
    const char *readers = getenv("HID_READERS");
    return (readers == NULL || strcmp(readers, "0") != 0) && (config[0] & 0x40);
}

void HidD_GetHidGuid(unsigned char *guid)
{
    static const unsigned char hid_guid[16] = { 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
    memcpy(guid, hid_guid, 16);
}

intptr_t SetupDiGetClassDevs(void *guid, void *enumerator, void *parent, int32_t flags) { return 1; }
intptr_t SetupDiGetClassDevsA(void *guid, void *enumerator, void *parent, int32_t flags) { return 1; }
intptr_t SetupDiGetClassDevsW(void *guid, void *enumerator, void *parent, int32_t flags) { return 1; }
int32_t SetupDiDestroyDeviceInfoList(intptr_t info) { return 1; }
int32_t SetupDiCreateDeviceInfoList(void *guid, int32_t parent) { return 1; }

int32_t SetupDiEnumDeviceInterfaces(intptr_t info, void *data, void *guid, int32_t index, SP_DEVICE_INTERFACE_DATA *interface_data)
{
    return index == 0 && present();
}

static int32_t detail(intptr_t info, SP_DEVICE_INTERFACE_DATA *data, unsigned char *detail, int32_t size, int32_t *required, void *device_info)
{
    *required = 4 + sizeof device_path;
    if (detail == NULL || size < *required)
        return 0;
    memcpy(detail + 4, device_path, sizeof device_path);
    return 1;
}

int32_t SetupDiGetDeviceInterfaceDetail(intptr_t i, SP_DEVICE_INTERFACE_DATA *d, unsigned char *p, int32_t s, int32_t *r, void *x) { return detail(i, d, p, s, r, x); }
int32_t SetupDiGetDeviceInterfaceDetailA(intptr_t i, SP_DEVICE_INTERFACE_DATA *d, unsigned char *p, int32_t s, int32_t *r, void *x) { return detail(i, d, p, s, r, x); }
int32_t SetupDiGetDeviceInterfaceDetailW(intptr_t i, SP_DEVICE_INTERFACE_DATA *d, unsigned char *p, int32_t s, int32_t *r, void *x) { return detail(i, d, p, s, r, x); }

/* The handle is a descriptor of /dev/null, so that closing the SafeFileHandle closes something real. */
static intptr_t create_file(const char *name)
{
    return strcmp(name, device_path) == 0 ? open("/dev/null", O_RDWR) : -1;
}

intptr_t CreateFile(const char *name, uint32_t access, int32_t share, void *security, int32_t disposition, int32_t flags, int32_t template_file) { return create_file(name); }
intptr_t CreateFileA(const char *name, uint32_t access, int32_t share, void *security, int32_t disposition, int32_t flags, int32_t template_file) { return create_file(name); }
intptr_t CreateFileW(const char *name, uint32_t access, int32_t share, void *security, int32_t disposition, int32_t flags, int32_t template_file) { return create_file(name); }

int32_t HidD_SetFeature(intptr_t handle, unsigned char *report, int32_t length)
{
    if (handle < 0 || length != 9)
        return 0;
    memset(answer, 0, sizeof answer);
    switch (report[1])
    {
    case 0x01:
        if (report[2] >= 0x80)
            answer[1] = 0x03;
        else
            config[report[2]] = report[3];
        break;
    case 0x02:
        answer[1] = config[report[2]];
        break;
    case 0x07:
        memcpy(answer + 1, &serial_number, 4);
        answer[5] = firmware_minor;
        answer[6] = firmware_major;
        break;
    case 0x00:
        answer[1] = report[2] == 0xFA ? 0x00 : 0x01;
        break;
    default:
        answer[1] = 0x02;
    }
    return 1;
}

int32_t HidD_GetFeature(intptr_t handle, unsigned char *report, int32_t length)
{
    if (handle < 0 || length != 9)
        return 0;
    memcpy(report, answer, 9);
    return 1;
}
