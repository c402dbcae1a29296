/* Stand-in for the Windows event log (advapi32 RegisterEventSource/ReportEvent/DeregisterEventSource): appends each event as one line to the file CYVIREL_EVENTLOG names. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct
{
    char source[256];
} event_source;

void *RegisterEventSource(const char *serverName, const char *sourceName)
{
    event_source *handle;
    (void)serverName;
    if (sourceName == NULL)
    {
        return NULL;
    }
    handle = calloc(1, sizeof(event_source));
    if (handle != NULL)
    {
        strncpy(handle->source, sourceName, sizeof(handle->source) - 1);
    }
    return handle;
}

int DeregisterEventSource(void *eventLog)
{
    free(eventLog);
    return eventLog != NULL;
}

/* One line per event: time, source, type, event id, then the strings with line breaks written as \n. */
int ReportEvent(void *eventLog, unsigned short type, unsigned short category, unsigned int eventId,
    void *userSid, unsigned short numStrings, unsigned int dataSize, const char **strings, void *rawData)
{
    const char *path = getenv("CYVIREL_EVENTLOG");
    const char *typeName = type == 1 ? "Error" : type == 2 ? "Warning" : "Information";
    char stamp[32];
    time_t now = time(NULL);
    FILE *file;
    unsigned short i;
    const char *c;
    (void)category; (void)userSid; (void)dataSize; (void)rawData;
    if (eventLog == NULL)
    {
        return 0;
    }
    file = fopen(path != NULL && *path != '\0' ? path : "CyviRel.events.log", "a");
    if (file == NULL)
    {
        return 0;
    }
    strftime(stamp, sizeof(stamp), "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    fprintf(file, "%s %s %s 0x%08X", stamp, ((event_source *)eventLog)->source, typeName, eventId);
    for (i = 0; i < numStrings; i++)
    {
        fputc(' ', file);
        for (c = strings[i]; c != NULL && *c != '\0'; c++)
        {
            if (*c == '\n')
            {
                fputs("\\n", file);
            }
            else if (*c != '\r')
            {
                fputc(*c, file);
            }
        }
    }
    fputc('\n', file);
    return fclose(file) == 0;
}
