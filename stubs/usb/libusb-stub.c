/*
 * USB device stand-in: a replacement for libusb-1.0 on machines with no USB device.
 * Built with `gcc -shared -fPIC -o libusb-1.0.so libusb-stub.c` and put first on LD_LIBRARY_PATH,
 * it exports only the libusb functions that FirmwareUpdate calls and plays one STM32 chip in its
 * DFU bootloader.
 *   USB_STUB_DEVICE  "vvvv:pppp" in hex, the device's ids (0483:df11 when unset), read at each open.
 *   USB_STUB_FLASH   file that holds the 128 KB flash at 0x08000000 (usb-stub-flash.bin when unset).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FLASH_BASE 0x08000000u
#define FLASH_SIZE 0x20000u
#define TRANSFER_SIZE 2048
#define ERROR_PIPE (-9)

enum { dfuIDLE = 2, dfuDNLOAD_IDLE = 5, dfuERROR = 10 };
enum { OK = 0, errPROG = 6, errADDRESS = 8, errSTALLEDPKT = 15 };

static const unsigned char configuration[] = {
    9, 2, 27, 0, 1, 1, 0, 0x80, 50,                 /* configuration, 27 bytes in all, one interface */
    9, 4, 0, 0, 0, 0xFE, 0x01, 0x02, 4,             /* interface 0, alternate setting 0, DFU, string 4 */
    9, 0x21, 0x0B, 0xFF, 0, TRANSFER_SIZE & 0xFF, TRANSFER_SIZE >> 8, 0x1A, 0x01 /* DFU functional */
};
static const char layout[] = "@Internal Flash  /0x08000000/04*016Kg,01*064Kg";

static int device, state = dfuIDLE, status = OK;
static unsigned int pointer = FLASH_BASE;

/* Opens the flash file, creating it erased the first time. */
static FILE *open_flash(void)
{
    const char *name = getenv("USB_STUB_FLASH");
    if (!name) name = "usb-stub-flash.bin";
    FILE *flash = fopen(name, "r+b");
    if (!flash && (flash = fopen(name, "w+b")))
        for (unsigned int i = 0; i < FLASH_SIZE; i++) fputc(0xFF, flash);
    return flash;
}

static int erase(unsigned int address, unsigned int size)
{
    FILE *flash = open_flash();
    if (!flash) return errPROG;
    fseek(flash, address - FLASH_BASE, SEEK_SET);
    for (unsigned int i = 0; i < size; i++) fputc(0xFF, flash);
    fclose(flash);
    return OK;
}

/* Sectors: four of 16 KB, then one of 64 KB. */
static int erase_sector(unsigned int address)
{
    unsigned int offset = address - FLASH_BASE;
    if (address < FLASH_BASE || offset >= FLASH_SIZE) return errADDRESS;
    if (offset < 0x10000) return erase(FLASH_BASE + (offset & ~0x3FFFu), 0x4000);
    return erase(FLASH_BASE + 0x10000, 0x10000);
}

/* Writes into erased bytes only. */
static int program(unsigned int address, const unsigned char *data, unsigned int length)
{
    unsigned char old[TRANSFER_SIZE];
    if (address < FLASH_BASE || length > TRANSFER_SIZE || address - FLASH_BASE + length > FLASH_SIZE) return errADDRESS;
    FILE *flash = open_flash();
    if (!flash) return errPROG;
    fseek(flash, address - FLASH_BASE, SEEK_SET);
    int result = fread(old, 1, length, flash) == length ? OK : errPROG;
    for (unsigned int i = 0; i < length && result == OK; i++)
        if (old[i] != 0xFF) result = errPROG;
    if (result == OK) {
        fseek(flash, address - FLASH_BASE, SEEK_SET);
        fwrite(data, 1, length, flash);
    }
    fclose(flash);
    return result;
}

static int download(unsigned short block, const unsigned char *data, unsigned short length)
{
    if (state == dfuERROR) return ERROR_PIPE;
    unsigned int address = length == 5 ? data[1] | data[2] << 8 | data[3] << 16 | (unsigned int)data[4] << 24 : 0;
    if (block == 0 && length == 5 && data[0] == 0x21) { pointer = address; status = OK; }
    else if (block == 0 && length == 5 && data[0] == 0x41) status = erase_sector(address);
    else if (block == 0 && length == 1 && data[0] == 0x41) status = erase(FLASH_BASE, FLASH_SIZE);
    else if (block >= 2) status = program(pointer + (block - 2) * TRANSFER_SIZE, data, length);
    else status = errSTALLEDPKT;
    state = status == OK ? dfuDNLOAD_IDLE : dfuERROR;
    return length;
}

int libusb_init(void **context)
{
    (void)context;
    return 0;
}

void *libusb_open_device_with_vid_pid(void *context, unsigned short vid, unsigned short pid)
{
    unsigned int device_vid = 0x0483, device_pid = 0xDF11;
    const char *ids = getenv("USB_STUB_DEVICE");
    (void)context;
    if (ids && sscanf(ids, "%x:%x", &device_vid, &device_pid) != 2) return NULL;
    return device_vid == vid && device_pid == pid ? &device : NULL;
}

void libusb_close(void *handle)
{
    (void)handle;
}

int libusb_claim_interface(void *handle, int interface_number)
{
    (void)handle;
    return interface_number == 0 ? 0 : ERROR_PIPE;
}

int libusb_set_interface_alt_setting(void *handle, int interface_number, int alternate_setting)
{
    (void)handle;
    return interface_number == 0 && alternate_setting == 0 ? 0 : ERROR_PIPE;
}

int libusb_get_string_descriptor_ascii(void *handle, unsigned char index, unsigned char *data, int length)
{
    (void)handle;
    if (index != 4 || length < 1) return ERROR_PIPE;
    snprintf((char *)data, length, "%s", layout);
    return (int)strlen((char *)data);
}

int libusb_control_transfer(void *handle, unsigned char request_type, unsigned char request, unsigned short value,
                            unsigned short index, unsigned char *data, unsigned short length, unsigned int timeout)
{
    (void)handle; (void)index; (void)timeout;
    if (request_type == 0x80 && request == 6 && value == 0x0200) {
        unsigned short n = length < sizeof configuration ? length : sizeof configuration;
        memcpy(data, configuration, n);
        return n;
    }
    if (request_type == 0x21 && request == 1) return download(value, data, length);
    if (request_type == 0xA1 && request == 3 && length >= 6) {
        unsigned char reply[6] = { status, 0, 0, 0, state, 0 };
        memcpy(data, reply, 6);
        return 6;
    }
    if (request_type == 0x21 && (request == 4 || request == 6)) {
        status = OK;
        state = dfuIDLE;
        return 0;
    }
    return ERROR_PIPE;
}
