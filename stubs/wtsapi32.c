/*
 * Stand-in for Windows' Terminal Services API (wtsapi32.dll) and Kernel32's
 * WTSGetActiveConsoleSessionId, so that LogoffService runs under Mono on Linux.
 * The session table is read anew at every call from the text file that WTS_SESSIONS names,
 * one session a line: <session id> <window station> [<user name>].
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WTSUserName 5
#define NAME_LENGTH 64

typedef struct
{
    uint32_t SessionId;
    uint16_t *pWinStationName;
    int State;
} WTS_SESSION_INFOW;

typedef struct
{
    unsigned id;
    char station[NAME_LENGTH];
    char user[NAME_LENGTH];
} Session;

/* Returns the number of sessions in the table, or -1 when it can't be read; the caller frees *sessions. */
static int ReadSessions(Session **sessions)
{
    const char *path = getenv("WTS_SESSIONS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256];
    int count = 0;

    *sessions = NULL;
    if (!file)
    {
        return -1;
    }
    while (fgets(line, sizeof line, file))
    {
        Session session = { 0, "", "" };
        if (sscanf(line, "%u %63s %63s", &session.id, session.station, session.user) >= 2)
        {
            *sessions = realloc(*sessions, (count + 1) * sizeof session);
            (*sessions)[count++] = session;
        }
    }
    fclose(file);
    return count;
}

int WTSEnumerateSessionsW(void *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFOW **sessionInfo, uint32_t *count)
{
    Session *sessions;
    int found = ReadSessions(&sessions);
    if (found < 0)
    {
        return 0;
    }

    /* One block holds the entries and their UTF-16 station names, so one WTSFreeMemory frees all. */
    WTS_SESSION_INFOW *list = malloc(found * (sizeof *list + NAME_LENGTH * sizeof(uint16_t)) + 1);
    uint16_t *names = (uint16_t *)(list + found);
    for (int i = 0; i < found; i++)
    {
        uint16_t *name = names + i * NAME_LENGTH;
        int c = 0;
        do
        {
            name[c] = (unsigned char)sessions[i].station[c];
        } while (sessions[i].station[c++]);
        list[i].SessionId = sessions[i].id;
        list[i].pWinStationName = name;
        list[i].State = sessions[i].user[0] ? 0 /* WTSActive */ : 1 /* WTSConnected */;
    }
    free(sessions);
    *sessionInfo = list;
    *count = found;
    return 1;
}

int WTSQuerySessionInformationA(void *server, uint32_t sessionId, int infoClass, char **buffer, uint32_t *bytesReturned)
{
    Session *sessions;
    int found = ReadSessions(&sessions);
    int result = 0;
    for (int i = 0; i < found && infoClass == WTSUserName; i++)
    {
        if (sessions[i].id == sessionId)
        {
            *buffer = strdup(sessions[i].user);
            *bytesReturned = strlen(*buffer) + 1;
            result = 1;
            break;
        }
    }
    free(sessions);
    return result;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
    Session *sessions;
    int found = ReadSessions(&sessions);
    uint32_t console = 0xFFFFFFFF;
    for (int i = 0; i < found; i++)
    {
        if (strcmp(sessions[i].station, "Console") == 0)
        {
            console = sessions[i].id;
            break;
        }
    }
    free(sessions);
    return console;
}
