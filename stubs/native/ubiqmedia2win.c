/* Stand-in for pelredex_media\ubiqmedia2win.dll, the vendor's native second-generation streaming
 * controller for Windows. It streams no media: a call is one TCP connection to the hive's
 * server:port. The user info goes as one line, the hive answers one line ("1" started, "-1" busy,
 * "-2" denied), and while the call runs the open connection is the session. The reasons passed to
 * onPeerCallStopped are the positions in the program's PeerConnectionStopReason. */
#include <arpa/inet.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define REASON_PEER_CALLED_BYE 4
#define REASON_BUSY 8
#define REASON_ACCESS_DENIED 9
#define REASON_CALL_FAILED 10

typedef void (*connect_failure_cb)(void);
typedef void (*call_started_cb)(int peer);
typedef void (*call_stopped_cb)(int peer, int reason);

typedef struct {
    connect_failure_cb on_connect_failure;
    call_started_cb on_call_started;
    call_stopped_cb on_call_stopped;
    char log_path[4096];
    int log_level, video, audio, mouse;
    char server[256], name[256];
    int port, peer;
    char *user_info;
    volatile int sock, stopping, in_call;
} controller;

static void log_line(controller *c, const char *format, ...)
{
    FILE *file;
    va_list args;
    if (c->log_path[0] == 0 || (file = fopen(c->log_path, "a")) == NULL)
        return;
    fprintf(file, "%ld ubiqmedia2 stand-in: ", (long)time(NULL));
    va_start(args, format);
    vfprintf(file, format, args);
    va_end(args);
    fputc('\n', file);
    fclose(file);
}

void *WebrtcControllerWrapper_create(void)
{
    controller *c = calloc(1, sizeof(controller));
    c->sock = -1;
    return c;
}

void WebrtcControllerWrapper_stopCall(controller *c, int peerId)
{
    int sock = c->sock;
    c->stopping = 1;
    if (sock >= 0)
        shutdown(sock, SHUT_RDWR);
    log_line(c, "stop call to peer %d", peerId);
}

void WebrtcControllerWrapper_Destroy(controller *c)
{
    WebrtcControllerWrapper_stopCall(c, c->peer);
    if (!c->in_call) {
        free(c->user_info);
        free(c);
    }
}

void WebrtcControllerWrapper_configureLogging(controller *c, int logLevel, const char *logFilePath)
{
    snprintf(c->log_path, sizeof c->log_path, "%s", logFilePath ? logFilePath : "");
    c->log_level = logLevel;
    log_line(c, "logging level %d to %s", logLevel, c->log_path);
}

void WebrtcControllerWrapper_configure(controller *c, int doVideo, int doAudio, int doMouse)
{
    c->video = doVideo;
    c->audio = doAudio;
    c->mouse = doMouse;
    log_line(c, "configure video %d audio %d mouse %d", doVideo, doAudio, doMouse);
}

void WebrtcControllerWrapper_registerPeerMediaCallback(controller *c, connect_failure_cb onConnectFailure,
        call_started_cb onPeerCallStarted, call_stopped_cb onPeerCallStopped)
{
    c->on_connect_failure = onConnectFailure;
    c->on_call_started = onPeerCallStarted;
    c->on_call_stopped = onPeerCallStopped;
}

void WebrtcControllerWrapper_init(controller *c, const char *server, int port, const char *name)
{
    snprintf(c->server, sizeof c->server, "%s", server ? server : "");
    snprintf(c->name, sizeof c->name, "%s", name ? name : "");
    c->port = port;
    log_line(c, "init %s:%d as %s", c->server, port, c->name);
}

void WebrtcControllerWrapper_deinit(controller *c)
{
    log_line(c, "deinit %s", c->server);
    c->server[0] = 0;
}

static void *call(void *arg)
{
    controller *c = arg;
    struct sockaddr_in address;
    char answer[64];
    int sock, length = 0, reason;
    memset(&address, 0, sizeof address);
    address.sin_family = AF_INET;
    address.sin_port = htons(c->port);
    sock = socket(AF_INET, SOCK_STREAM, 0);
    if (inet_pton(AF_INET, c->server, &address.sin_addr) != 1
            || connect(sock, (struct sockaddr *)&address, sizeof address) < 0) {
        close(sock);
        log_line(c, "connect to %s:%d failed", c->server, c->port);
        c->in_call = 0;
        c->on_connect_failure();
        return NULL;
    }
    c->sock = sock;
    if (c->stopping)
        shutdown(sock, SHUT_RDWR);
    send(sock, c->user_info, strlen(c->user_info), MSG_NOSIGNAL);
    send(sock, "\n", 1, MSG_NOSIGNAL);
    while (length < (int)sizeof answer - 1 && recv(sock, answer + length, 1, 0) == 1 && answer[length] != '\n')
        length++;
    answer[length] = 0;
    log_line(c, "hive answered %s", answer);
    if (strcmp(answer, "1") == 0) {
        c->on_call_started(c->peer);
        while (recv(sock, answer, sizeof answer, 0) > 0)
            ;
        reason = c->stopping ? -1 : REASON_PEER_CALLED_BYE;
    } else if (c->stopping) {
        reason = -1;
    } else if (strcmp(answer, "-1") == 0) {
        reason = REASON_BUSY;
    } else if (strcmp(answer, "-2") == 0) {
        reason = REASON_ACCESS_DENIED;
    } else {
        reason = REASON_CALL_FAILED;
    }
    c->sock = -1;
    close(sock);
    c->in_call = 0;
    if (reason >= 0)
        c->on_call_stopped(c->peer, reason);
    return NULL;
}

void WebrtcControllerWrapper_startCall(controller *c, int peerId, const char *userInfo)
{
    pthread_t thread;
    free(c->user_info);
    c->user_info = strdup(userInfo ? userInfo : "");
    c->peer = peerId;
    c->stopping = 0;
    c->in_call = 1;
    log_line(c, "start call to peer %d: %s", peerId, c->user_info);
    pthread_create(&thread, NULL, call, c);
    pthread_detach(thread);
}
