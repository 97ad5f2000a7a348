/*
 * Stand-in for the Windows DLLs Sysntfy.dll and Rpcrt4.dll, so that the library runs on Linux.
 * It is not a rebuild of Windows: it exports only the four functions that SysNotifyHelper
 * imports. SysNotifyStartServer makes a named pipe /tmp/Sysntfy.<service>; each line written to
 * it, "logon N" or "logoff N", calls the OnLogon or OnLogoff callback for session N:
 *
 *     echo "logon 3" > /tmp/Sysntfy.<service>
 *
 * Stubs.targets builds it into libSysntfy.so, with libRpcrt4.so a link to the same library.
 */
#include <fcntl.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define RPC_S_OK 0
#define RPC_S_NO_CALL_ACTIVE 1725

/* The notification callbacks take an argument the library does not use and their parameter block. */
typedef uint32_t (*SN_CALL_BACK)(void *param1, void *params);

/* The same layout as SYSNOTIFY_CALLBACKS in src/SysNotifyTypes.cs. */
typedef struct
{
    uint32_t nVersion;
    SN_CALL_BACK OnCreateSession;
    SN_CALL_BACK OnStartScreenSaverAsDefaultUser;
    SN_CALL_BACK OnStopScreenSaverAsDefaultUser;
    SN_CALL_BACK OnLogon;
    SN_CALL_BACK OnLock;
    SN_CALL_BACK OnUnlock;
    SN_CALL_BACK OnStartScreenSaverAsUser;
    SN_CALL_BACK OnStopScreenSaverAsUser;
    SN_CALL_BACK OnDisconnect;
    SN_CALL_BACK OnReconnect;
    SN_CALL_BACK OnLogoff;
    SN_CALL_BACK OnTerminateSession;
    SN_CALL_BACK OnStartShell;
    SN_CALL_BACK OnEndShell;
} SYSNOTIFY_CALLBACKS;

/* The same layout as SN_ONLOGON_PARAMS in src/SysNotifyTypes.cs. */
typedef struct
{
    uintptr_t nP1;
    uint32_t nSessionID;
    uint32_t nP3;
    uintptr_t nP4;
    uint32_t nP5;
    uint32_t nSizeLogonInformation;
    void *saLogonInformation;
} SN_ONLOGON_PARAMS;

/* The same layout as SN_ONLOGOFF_PARAMS in src/SysNotifyTypes.cs. */
typedef struct
{
    uintptr_t nP1;
    uint32_t nSessionID;
    uint32_t nP3;
    uintptr_t nP4;
    uintptr_t nP5;
    uint32_t nP6;
} SN_ONLOGOFF_PARAMS;

/* One running server: its callbacks and its pipe, read by its own thread. */
typedef struct
{
    SYSNOTIFY_CALLBACKS callbacks;
    char path[4096];
    FILE *fifo;
    volatile int stopping;
    pthread_t thread;
} SERVER;

/* Set while the thread is inside a callback, which is when an RPC call is in progress. */
static __thread int serving_call;

/* Reads lines from the pipe and calls a callback for each; a zero pointer or another line calls
   nothing. */
static void *serve(void *arg)
{
    SERVER *server = arg;
    char line[256];
    unsigned int session;
    while (fgets(line, sizeof line, server->fifo) != NULL && !server->stopping)
    {
        serving_call = 1;
        if (sscanf(line, "logon %u", &session) == 1 && server->callbacks.OnLogon)
        {
            SN_ONLOGON_PARAMS params = { .nP1 = 1, .nSessionID = session };
            server->callbacks.OnLogon(NULL, &params);
        }
        else if (sscanf(line, "logoff %u", &session) == 1 && server->callbacks.OnLogoff)
        {
            SN_ONLOGOFF_PARAMS params = { .nP1 = 1, .nSessionID = session };
            server->callbacks.OnLogoff(NULL, &params);
        }
        serving_call = 0;
    }
    return NULL;
}

/* The service name comes as a null-terminated UTF-16 string, as on Windows. */
int32_t SysNotifyStartServer(const uint16_t *service, size_t size, const SYSNOTIFY_CALLBACKS *callbacks,
                             int32_t reserved, uintptr_t *context)
{
    if (size != sizeof(SYSNOTIFY_CALLBACKS) || callbacks->nVersion != 1 || reserved != 0)
    {
        return ERROR_INVALID_PARAMETER;
    }
    SERVER *server = calloc(1, sizeof *server);
    server->callbacks = *callbacks;
    /* The pipe's path holds the name in UTF-8. */
    size_t units = 0;
    while (service[units] != 0)
    {
        units++;
    }
    char name[2048] = "";
    char *in = (char *)service, *out = name;
    size_t in_left = units * 2, out_left = sizeof name - 1;
    iconv_t utf16_to_utf8 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf16_to_utf8, &in, &in_left, &out, &out_left);
    iconv_close(utf16_to_utf8);
    *out = 0;
    snprintf(server->path, sizeof server->path, "/tmp/Sysntfy.%s", name);
    /* A pipe left by a run that never stopped is replaced. */
    unlink(server->path);
    /* Opened for reading and writing, so the pipe stays open between writers. */
    int fd;
    if (mkfifo(server->path, 0666) != 0 || (fd = open(server->path, O_RDWR)) < 0)
    {
        free(server);
        return ERROR_ACCESS_DENIED;
    }
    server->fifo = fdopen(fd, "r+");
    pthread_create(&server->thread, NULL, serve, server);
    *context = (uintptr_t)server;
    return 0;
}

void SysNotifyStopServer(uintptr_t *context)
{
    SERVER *server = (SERVER *)*context;
    if (server == NULL)
    {
        return;
    }
    /* An empty line wakes the thread, which then sees that it is stopping. */
    server->stopping = 1;
    write(fileno(server->fifo), "\n", 1);
    pthread_join(server->thread, NULL);
    fclose(server->fifo);
    unlink(server->path);
    free(server);
    *context = 0;
}

int32_t RpcImpersonateClient(void *binding_handle)
{
    return serving_call ? RPC_S_OK : RPC_S_NO_CALL_ACTIVE;
}

int32_t RpcRevertToSelfEx(void *binding_handle)
{
    return serving_call ? RPC_S_OK : RPC_S_NO_CALL_ACTIVE;
}
