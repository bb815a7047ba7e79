/* Stand-in for pelredex_media\ubiqmediawin.dll, the vendor's native screen stream engine for
 * Windows. It captures no screen: a started stream sends one small datagram naming the frame
 * number, protocol and session id to the hive's UDP port 50007 every 100 ms. A refused send
 * (nobody listens there any more: the hive is gone) stops the stream and the next
 * ubiqmediaCheckForEvent returns 50, the disconnect event. Cursor images go to UDP port 50009. */
#include <arpa/inet.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define FRAME_PORT 50007
#define CURSOR_PORT 50009
#define DISCONNECT_EVENT 50

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char log_path[4096];
static int frame_socket = -1;
static struct sockaddr_in hive;
static pthread_t sender;
static volatile int running;
static volatile int pending_event;
static int stream_protocol, stream_session;

static void log_line(const char *format, ...)
{
    FILE *file;
    va_list args;
    if (log_path[0] == 0 || (file = fopen(log_path, "a")) == NULL)
        return;
    fprintf(file, "%ld ubiqmedia stand-in: ", (long)time(NULL));
    va_start(args, format);
    vfprintf(file, format, args);
    va_end(args);
    fputc('\n', file);
    fclose(file);
}

int ubiqmediaInit(void)
{
    log_line("init");
    return 1;
}

int ubiqmediaCheckForEvent(void)
{
    int event = pending_event;
    pending_event = 0;
    return event;
}

void ubiqmediaSetLogPath(const char *path, int level)
{
    pthread_mutex_lock(&lock);
    snprintf(log_path, sizeof log_path, "%s", path);
    pthread_mutex_unlock(&lock);
    log_line("log path %s, level %d", path, level);
}

static void *send_frames(void *unused)
{
    char datagram[128];
    unsigned frame = 0;
    (void)unused;
    while (running) {
        int length = snprintf(datagram, sizeof datagram, "frame %u protocol %d session %d",
                              frame++, stream_protocol, stream_session);
        if (send(frame_socket, datagram, length, 0) < 0) {
            log_line("send refused, the hive is gone");
            running = 0;
            pending_event = DISCONNECT_EVENT;
            break;
        }
        usleep(100000);
    }
    return NULL;
}

int ubiqmediaStartStream(const char *ip, int protocol, int sessionID)
{
    struct sockaddr_in address;
    memset(&address, 0, sizeof address);
    address.sin_family = AF_INET;
    address.sin_port = htons(FRAME_PORT);
    if (ip == NULL || inet_pton(AF_INET, ip, &address.sin_addr) != 1) {
        log_line("start refused, not an IPv4 address: %s", ip ? ip : "(null)");
        return 0;
    }
    pthread_mutex_lock(&lock);
    frame_socket = socket(AF_INET, SOCK_DGRAM, 0);
    if (frame_socket < 0 || connect(frame_socket, (struct sockaddr *)&address, sizeof address) < 0) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    hive = address;
    stream_protocol = protocol;
    stream_session = sessionID;
    pending_event = 0;
    running = 1;
    pthread_create(&sender, NULL, send_frames, NULL);
    pthread_mutex_unlock(&lock);
    log_line("stream to %s, protocol %d, session %d", ip, protocol, sessionID);
    return 1;
}

void ubiqmediaStopStream(void)
{
    pthread_mutex_lock(&lock);
    if (frame_socket >= 0) {
        running = 0;
        pthread_join(sender, NULL);
        close(frame_socket);
        frame_socket = -1;
    }
    pthread_mutex_unlock(&lock);
    log_line("stream stopped");
}

void ubiqmediaDeliverCursorInfo(float x, float y, float w, float h, const unsigned char *png, int length)
{
    char datagram[65507];
    struct sockaddr_in cursor;
    int header, sock;
    pthread_mutex_lock(&lock);
    cursor = hive;
    pthread_mutex_unlock(&lock);
    if (cursor.sin_family != AF_INET)
        return;
    cursor.sin_port = htons(CURSOR_PORT);
    header = snprintf(datagram, sizeof datagram, "(%g,%g,%g,%g)&%d&", x, y, w, h, length);
    if (length < 0 || header + length > (int)sizeof datagram)
        return;
    memcpy(datagram + header, png, length);
    sock = socket(AF_INET, SOCK_DGRAM, 0);
    if (sock < 0)
        return;
    sendto(sock, datagram, header + length, 0, (struct sockaddr *)&cursor, sizeof cursor);
    close(sock);
}
