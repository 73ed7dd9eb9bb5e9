/* Native stand-in for the three Windows exports that DetectUser.cs imports
 * (kernel32.dll: WTSGetActiveConsoleSessionId; wtsapi32.dll: WTSQuerySessionInformationW,
 * WTSFreeMemory), built off Windows under both names. The console user is the first line of
 * the file named by WTS_CONSOLE_USER_FILE; with the variable unset or the file missing there is
 * no console session. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_SESSION 0xFFFFFFFFu
#define CONSOLE_SESSION 1u
#define WTS_USER_NAME 5

/* Reads the file's first line into line; returns 0 when there is no console session. */
static int read_console_user(char *line, size_t size)
{
    const char *path = getenv("WTS_CONSOLE_USER_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
        return 0;
    if (!fgets(line, (int)size, file))
        line[0] = '\0';
    fclose(file);
    line[strcspn(line, "\r\n")] = '\0';
    return 1;
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
    char line[512];
    return read_console_user(line, sizeof line) ? CONSOLE_SESSION : NO_SESSION;
}

/* The user name goes back as a NUL-terminated UTF-16 string, decoded from the file's UTF-8. */
int32_t WTSQuerySessionInformationW(void *server, int32_t session_id, int32_t info_class,
                                    uint16_t **buffer, int32_t *bytes_returned)
{
    char line[512];
    (void)server;
    if (session_id != (int32_t)CONSOLE_SESSION || info_class != WTS_USER_NAME
        || !read_console_user(line, sizeof line))
        return 0;

    size_t length = strlen(line), count = 0;
    uint16_t *text = calloc(2 * length + 1, sizeof *text);
    if (!text)
        return 0;
    for (const unsigned char *p = (const unsigned char *)line; *p;) {
        int extra = *p >= 0xF0 ? 3 : *p >= 0xE0 ? 2 : *p >= 0xC0 ? 1 : 0;
        uint32_t code = extra ? *p & (0x3F >> extra) : *p;
        for (p++; extra > 0 && (*p & 0xC0) == 0x80; extra--, p++)
            code = code << 6 | (*p & 0x3F);
        if (code >= 0x10000) {
            code -= 0x10000;
            text[count++] = (uint16_t)(0xD800 | code >> 10);
            code = 0xDC00 | (code & 0x3FF);
        }
        text[count++] = (uint16_t)code;
    }
    *buffer = text;
    *bytes_returned = (int32_t)((count + 1) * sizeof *text);
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}
