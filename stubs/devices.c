/* Stand-in for the Windows device API (setupapi.dll, cfgmgr32.dll, newdev.dll) that NativeMethods calls,
   over the device table in the file that $DEVICES names. A failure sets errno to the Win32 code. */
#define _DEFAULT_SOURCE
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_FOUND 1168
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define DN_HAS_PROBLEM 0x400

enum { IDS, DESCRIPTION, FRIENDLY_NAME, PROVIDER, CONFIG_FLAGS, DRIVER, PROBLEM, FIELDS };
typedef struct { uint32_t cbSize; uint8_t classGuid[16]; uint32_t devInst; void *reserved; } SP_DEVINFO_DATA;

static char devices[256][FIELDS][512];
static unsigned count;
static char infs[256][1024];
static int infCount;

static int fail(int code)
{
	errno = code;
	return 0;
}

static size_t convert(const char *to, const char *from, const void *text, size_t length, void *buffer, size_t size)
{
	iconv_t cd = iconv_open(to, from);
	char *input = (char *)text, *output = buffer;
	size_t left = size;
	iconv(cd, &input, &length, &output, &left);
	iconv_close(cd);
	return size - left;
}

static char *narrow(const uint16_t *text, char *buffer, size_t size)
{
	size_t length = 0;
	while (text && text[length]) length++;
	buffer[convert("UTF-8", "UTF-16LE", text, length * 2, buffer, size - 1)] = 0;
	return buffer;
}

static int load(void)
{
	char line[4096];
	FILE *file = fopen(getenv("DEVICES") ? getenv("DEVICES") : "", "r");
	if (!file) return fail(ERROR_FILE_NOT_FOUND);
	for (count = 0; count < 256 && fgets(line, sizeof line, file);) {
		char *rest = line;
		line[strcspn(line, "\r\n")] = 0;
		if (!*line) continue;
		for (int field = 0; field < FIELDS; field++) snprintf(devices[count][field], 512, "%s", rest ? strsep(&rest, "|") : "");
		count++;
	}
	fclose(file);
	return 1;
}

static void save(void)
{
	FILE *file = fopen(getenv("DEVICES"), "w");
	for (unsigned i = 0; i < count; i++)
		for (int field = 0; field < FIELDS; field++) fprintf(file, "%s%c", devices[i][field], field < PROBLEM ? '|' : '\n');
	fclose(file);
}

/* The rule of Device.MatchesHardwareID: an ID equals id, or starts with id followed by "&". */
static int matches(unsigned device, const char *id)
{
	char ids[512], *rest = ids, *each;
	size_t length = strlen(id);
	strcpy(ids, devices[device][IDS]);
	while ((each = strsep(&rest, ",")))
		if (!strncasecmp(each, id, length) && (!each[length] || each[length] == '&')) return 1;
	return 0;
}

static int exists(const uint16_t *path)
{
	char name[1024];
	FILE *file = fopen(narrow(path, name, sizeof name), "r");
	if (!file) return fail(ERROR_FILE_NOT_FOUND);
	fclose(file);
	return 1;
}

static int property(const char *value, int multi, uint8_t *buffer, uint32_t size, uint32_t *required)
{
	char text[1024] = "";
	uint8_t wide[2048];
	size_t length = strlen(strcpy(text, value)) + 1 + multi;
	for (char *comma = text; multi && (comma = strchr(comma, ',')); ) *comma = 0;
	if (!*value) return fail(ERROR_INVALID_DATA);
	if (size < (*required = convert("UTF-16LE", "UTF-8", text, length, wide, sizeof wide))) return fail(ERROR_INSUFFICIENT_BUFFER);
	memcpy(buffer, wide, *required);
	return 1;
}

void *SetupDiGetClassDevsW(const void *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
	return load() ? devices : (void *)-1;
}

int SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *data)
{
	if (index >= count) return fail(ERROR_NO_MORE_ITEMS);
	data->devInst = index;
	return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
	return 1;
}

int SetupDiGetDeviceRegistryPropertyW(void *set, SP_DEVINFO_DATA *data, uint32_t id, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required)
{
	char (*device)[512] = devices[data->devInst];
	uint32_t flags = strtoul(device[CONFIG_FLAGS], NULL, 0);
	switch (id) {
	case 0: return property(device[DESCRIPTION], 0, buffer, size, required);
	case 1: return property(device[IDS], 1, buffer, size, required);
	case 9: return property(device[DRIVER], 0, buffer, size, required);
	case 0xC: return property(device[FRIENDLY_NAME], 0, buffer, size, required);
	case 0xA:
		*required = sizeof flags;
		if (!*device[CONFIG_FLAGS]) return fail(ERROR_INVALID_DATA);
		if (size < sizeof flags) return fail(ERROR_INSUFFICIENT_BUFFER);
		memcpy(buffer, &flags, sizeof flags);
		return 1;
	}
	return fail(ERROR_INVALID_DATA);
}

/* The key's pid follows its 16-byte GUID; 9 is DEVPKEY_Device_DriverProvider's. */
int SetupDiGetDevicePropertyW(void *set, SP_DEVINFO_DATA *data, const uint32_t *key, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required, uint32_t flags)
{
	if (key[4] != 9) return fail(ERROR_NOT_FOUND);
	return property(devices[data->devInst][PROVIDER], 0, buffer, size, required);
}

uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devInst, uint32_t flags)
{
	if (!load() || devInst >= count) return 0xD; /* CR_NO_SUCH_DEVINST */
	*problem = atoi(devices[devInst][PROBLEM]);
	*status = *problem ? DN_HAS_PROBLEM : 0;
	return 0;
}

int UpdateDriverForPlugAndPlayDevicesW(void *parent, const uint16_t *hardwareId, const uint16_t *infPath, uint32_t flags, int *reboot)
{
	char id[512];
	int matched = 0;
	if (!load() || !exists(infPath)) return 0;
	narrow(hardwareId, id, sizeof id);
	*reboot = 0;
	for (unsigned i = 0; i < count; i++) {
		if (!matches(i, id)) continue;
		matched = 1;
		*reboot |= *devices[i][DRIVER] != 0;
		strcpy(devices[i][PROBLEM], "0");
	}
	if (!matched) return fail(ERROR_NO_SUCH_DEVINST);
	save();
	return 1;
}

int DiInstallDriverW(void *parent, const uint16_t *infPath, uint32_t flags, int *reboot)
{
	if (!exists(infPath)) return 0;
	*reboot = 0;
	return 1;
}

int SetupCopyOEMInfW(const uint16_t *source, const uint16_t *location, uint32_t mediaType, uint32_t style, uint16_t *destination, uint32_t size, uint32_t *required, uint16_t **component)
{
	char path[1024], name[32];
	int index = 0;
	if (!exists(source)) return 0;
	narrow(source, path, sizeof path);
	while (index < infCount && strcmp(infs[index], path)) index++;
	if (index == infCount && infCount < 256) strcpy(infs[infCount++], path);
	convert("UTF-16LE", "UTF-8", name, snprintf(name, sizeof name, "oem%d.inf", index) + 1, destination, size * 2);
	return 1;
}
