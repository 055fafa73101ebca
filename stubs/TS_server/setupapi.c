/* Stand-in for the Windows SetupAPI (setupapi.dll) under Mono on Linux: the USB-serial adapter of the scale board
   that ts_client's DevicesInfo looks for, one FTDI device (USB\VID_0403&PID_6001) whose bus description is "CS1200".
   Built by TS_server.csproj with gcc into libsetupapi.so. */
#include <stdint.h>
#include <string.h>

static int deviceSet;

static int utf16(const char *text, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    uint32_t n = (uint32_t)strlen(text);
    *required = (n + 1) * 2;
    if (size < *required) return 0;
    memset(buffer, 0, *required);
    for (uint32_t i = 0; i < n; i++) buffer[2 * i] = (uint8_t)text[i];
    return 1;
}

void *SetupDiGetClassDevs(void *classGuid, uint32_t enumerator, uint32_t parent, uint32_t flags) { return &deviceSet; }

int SetupDiEnumDeviceInfo(void *set, uint32_t index, void *data) { return index == 0; }

int SetupDiDestroyDeviceInfoList(void *set) { return 1; }

int SetupDiGetDeviceRegistryProperty(void *set, void *data, uint32_t property, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    *type = 1;
    return utf16(property == 1 ? "USB\\VID_0403&PID_6001" : "USB Serial Converter", buffer, size, required);
}

int SetupDiGetDevicePropertyW(void *set, void *data, void *key, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required, uint32_t flags)
{
    *type = 18;
    return utf16("CS1200", buffer, size, required);
}
