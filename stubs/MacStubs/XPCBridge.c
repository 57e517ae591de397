/*
 * Stand-in for libXPCBridge.dylib, the native library through which the app reaches its
 * privileged helper service over XPC; neither exists off macOS. Each command answers at once
 * through its callback with a line naming the command and its arguments, but ScheduleWakeEvent,
 * whose answer the app awaits, answers from another thread after the call has returned, as the
 * helper's reply does; isUserLoggedInOS answers from this machine's login records.
 */
#include <pthread.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <utmpx.h>

typedef void (*XPCCallback)(const char *result);

void RunXPCCommand(const char *cmd, const char *path, const char *content, const char *label, XPCCallback callback)
{
    char result[1024];
    snprintf(result, sizeof result, "%s %s %s %s: done", cmd, label, path, content);
    callback(result);
}

bool isUserLoggedInOS(void)
{
    bool loggedIn = false;
    struct utmpx *entry;
    setutxent();
    while ((entry = getutxent()) != NULL)
    {
        if (entry->ut_type == USER_PROCESS)
        {
            loggedIn = true;
            break;
        }
    }
    endutxent();
    return loggedIn;
}

void modifyRunAtLoadCmd(const char *path, int load, XPCCallback callback)
{
    char result[1024];
    snprintf(result, sizeof result, "RunAtLoad=%d %s: done", load, path);
    callback(result);
}

struct WakeReply
{
    char result[256];
    XPCCallback callback;
};

static void *AnswerWake(void *arg)
{
    struct WakeReply *reply = arg;
    usleep(200000);
    reply->callback(reply->result);
    free(reply);
    return NULL;
}

void ScheduleWakeEvent(const char *time, XPCCallback callback)
{
    struct WakeReply *reply = malloc(sizeof *reply);
    pthread_t thread;
    snprintf(reply->result, sizeof reply->result, "wake scheduled in %s s", time);
    reply->callback = callback;
    pthread_create(&thread, NULL, AnswerWake, reply);
    pthread_detach(thread);
}
