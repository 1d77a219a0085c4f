/*
 * Stand-in for the native redirection library (imrsdk_x64.dll, an outside library that can't be had
 * here): a small C library with the entry points that ManageabilityStack's AmtImrImports64 binds and
 * the manageability server's redirection session calls (IMR_InitEx, IMR_Close, IMR_AddClient,
 * IMR_RemoveClient, IMR_RemoveAllClients, IMR_ReadyReadSock, IMR_IDEROpenTCPSessionEx,
 * IMR_IDERSetDeviceState, IMR_IDERGetSessionStatistics, IMR_IDERCloseSession, IMR_GetErrorStringLen,
 * IMR_GetErrorString). It keeps the clients it is given and, like the library, leaves the transport
 * to its caller: it opens a connection through the open callback, writes through the send callback
 * and takes what the caller has read when told through IMR_ReadyReadSock.
 *
 * What it says to the device (the device stand-in's redirection port answers it), one line each:
 *   IDER <floppy size> <cd size> <user> <password>   -> OK | DENIED
 *   SET <primary op> <primary timing> <secondary op> <secondary timing>
 *                                 -> READ <drive> <offset> <length> ...  (answered DATA <n>, n bytes)
 *                                 -> DONE <primary result> <secondary result>
 *   CLOSE                                            -> BYE
 * Drive 0 is the floppy image, drive 1 the CD image; ops and results are the SDK's enum values.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <time.h>

enum { OK = 0, ERR = 1, INVALID_PARAMETER = 2, NOT_INITIALIZED = 3, CLIENT_NOT_FOUND = 7, DUPLICATE_CLIENT = 8,
       CLIENT_NOT_ACTIVE = 9, SESSION_ALREADY_OPEN = 11, SESSION_CLOSED = 12, SOCKET_ERROR = 13, UNEXPECTED_PACKET = 17,
       TIMEOUT = 18, STORAGE_FAILURE = 23, AUTH_FAILED = 25, LAST = 38 };

static const char *messages[LAST + 1] = {
    "Success", "Error", "Invalid parameter", "Not initialized", "Already initialized", "Memory allocation failed",
    "Unsupported", "Client not found", "Duplicate client", "Client not active", "Client active",
    "Session already open", "Session closed", "Socket error", "Unknown protocol", "Protocol already registered",
    "Pending", "Unexpected packet", "Timeout", "Corrupt packet", "OS error", "IDE-R version not supported",
    "IDE-R command running", "Storage failure", "Unknown", "Authentication failed", "Client type unknown",
    "Client busy", "Client unsupported", "Client error", "Not enough space", "Session loopback",
    "TLS connection failed", "SOCKS error", "SOCKS authentication failed", "Serial over LAN disabled",
    "Audit log full", "Invalid client option", "User consent required" };

typedef int (*open_sink)(unsigned int client, unsigned int conn);
typedef int (*close_sink)(unsigned int conn);
typedef int (*receive_sink)(unsigned char *buffer, unsigned int *length, unsigned int conn);
typedef int (*send_sink)(const unsigned char *buffer, unsigned int length, unsigned int conn);

typedef struct client {
    struct client *next;
    unsigned int id, conn, type;
    char address[128];
    FILE *drive[2];
    unsigned int timeout_ms;
    unsigned char *in;              /* what the caller has read from the connection, not yet taken */
    size_t in_len;
    int closed;
    unsigned int sent, received, packets_sent, packets_received, last_length;
    pthread_cond_t ready;
} client;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized;
static open_sink on_open;
static close_sink on_close;
static receive_sink on_receive;
static send_sink on_send;
static client *clients;
static unsigned int next_client = 1, next_conn = 1;

static client *find(unsigned int id)
{
    for (client *c = clients; c; c = c->next) if (c->id == id) return c;
    return NULL;
}

int IMR_InitEx(unsigned short *version, const char *ini, void **sinks)
{
    pthread_mutex_lock(&lock);
    int result = initialized ? 4 : OK;
    if (!initialized) {
        on_open = (open_sink)sinks[0]; on_close = (close_sink)sinks[1];
        on_receive = (receive_sink)sinks[2]; on_send = (send_sink)sinks[3];
        initialized = 1;
    }
    version[0] = 1; version[1] = 0;
    pthread_mutex_unlock(&lock);
    return result;
}

int IMR_GetErrorStringLen(int result, int *length)
{
    *length = result >= 0 && result <= LAST ? (int)strlen(messages[result]) + 1 : 0;
    return *length ? OK : INVALID_PARAMETER;
}

int IMR_GetErrorString(int result, char *text)
{
    if (result < 0 || result > LAST) return INVALID_PARAMETER;
    strcpy(text, messages[result]);
    return OK;
}

int IMR_AddClient(int type, const char *address, const unsigned char *guid, unsigned int *id)
{
    pthread_mutex_lock(&lock);
    int result = OK;
    if (!initialized) result = NOT_INITIALIZED;
    for (client *c = clients; c && result == OK; c = c->next) if (strcmp(c->address, address) == 0) result = DUPLICATE_CLIENT;
    if (result == OK) {
        client *c = calloc(1, sizeof(client));
        c->id = *id = next_client++;
        c->type = type;
        strncpy(c->address, address, sizeof(c->address) - 1);
        pthread_cond_init(&c->ready, NULL);
        c->next = clients;
        clients = c;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Called with the lock held; gives it up while the caller's callbacks run. */
static int send_text(client *c, const void *data, size_t length)
{
    unsigned int conn = c->conn;
    pthread_mutex_unlock(&lock);
    int r = on_send(data, (unsigned int)length, conn);
    pthread_mutex_lock(&lock);
    if (r != OK) return SOCKET_ERROR;
    c->sent += length; c->packets_sent++; c->last_length = length;
    return OK;
}

/* Waits for what the caller hands in through IMR_ReadyReadSock, up to the session's receive timeout. */
static int take(client *c, size_t count, char *out, int line)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += c->timeout_ms / 1000;
    until.tv_nsec += (long)(c->timeout_ms % 1000) * 1000000;
    if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
    for (;;) {
        if (line) {
            char *end = memchr(c->in, '\n', c->in_len);
            if (end) { count = end - (char *)c->in + 1; if (count > 255) return UNEXPECTED_PACKET; }
        }
        if ((line && memchr(c->in, '\n', c->in_len)) || (!line && c->in_len >= count)) break;
        if (c->closed) return SESSION_CLOSED;
        if (pthread_cond_timedwait(&c->ready, &lock, &until) == ETIMEDOUT) return TIMEOUT;
    }
    memcpy(out, c->in, count);
    if (line) out[count - 1] = 0;
    memmove(c->in, c->in + count, c->in_len - count);
    c->in_len -= count;
    return OK;
}

static int send_line(client *c, const char *text)
{
    return send_text(c, text, strlen(text));
}

/* Answers the device's reads of the redirected images until its closing line, which is returned. */
static int serve_reads(client *c, char *line)
{
    for (int r; (r = take(c, 0, line, 1)) == OK;) {
        unsigned int drive; long offset; unsigned int length;
        if (sscanf(line, "READ %u %ld %u", &drive, &offset, &length) != 3) return OK;
        char *data = malloc(length + 32);
        size_t n = 0;
        if (drive < 2 && c->drive[drive] && fseek(c->drive[drive], offset, SEEK_SET) == 0) n = fread(data + 32, 1, length, c->drive[drive]);
        int head = snprintf(data, 32, "DATA %zu\n", n);
        memmove(data + head, data + 32, n);
        r = send_text(c, data, head + n);
        free(data);
        if (r != OK) return r;
    }
    return TIMEOUT;
}

static void close_connection(client *c)
{
    unsigned int conn = c->conn;
    for (int i = 0; i < 2; i++) if (c->drive[i]) { fclose(c->drive[i]); c->drive[i] = NULL; }
    c->conn = 0;
    c->in_len = 0;
    pthread_mutex_unlock(&lock);
    on_close(conn);
    pthread_mutex_lock(&lock);
}

int IMR_IDEROpenTCPSessionEx(unsigned int id, const unsigned char *params, const unsigned short *timeouts, const char *drive0, const char *drive1)
{
    pthread_mutex_lock(&lock);
    client *c = find(id);
    int result = !c ? CLIENT_NOT_FOUND : c->conn ? SESSION_ALREADY_OPEN : OK;
    const char *paths[2] = { drive0, drive1 };
    long sizes[2] = { 0, 0 };
    for (int i = 0; i < 2 && result == OK; i++) {
        if (!(c->drive[i] = fopen(paths[i], "rb"))) { result = STORAGE_FAILURE; break; }
        fseek(c->drive[i], 0, SEEK_END);
        sizes[i] = ftell(c->drive[i]);
    }
    if (result == STORAGE_FAILURE) for (int i = 0; i < 2; i++) if (c->drive[i]) { fclose(c->drive[i]); c->drive[i] = NULL; }
    if (result == OK) {
        /* params: version (4), user (128), password (128), then the proxy, which is not used. */
        char user[129] = { 0 }, password[129] = { 0 }, line[600];
        memcpy(user, params + 4, 128);
        memcpy(password, params + 132, 128);
        c->timeout_ms = timeouts[0] ? timeouts[0] : 30000;
        c->conn = next_conn++;
        c->closed = 0;
        c->sent = c->received = c->packets_sent = c->packets_received = c->last_length = 0;
        unsigned int conn = c->conn;
        pthread_mutex_unlock(&lock);
        int opened = on_open(id, conn);
        pthread_mutex_lock(&lock);
        if (opened != OK) result = SOCKET_ERROR;
        if (result == OK) {
            snprintf(line, sizeof(line), "IDER %ld %ld %s %s\n", sizes[0], sizes[1], user, password);
            result = send_line(c, line);
        }
        if (result == OK) result = take(c, 0, line, 1);
        if (result == OK && strcmp(line, "OK") != 0) result = strcmp(line, "DENIED") == 0 ? AUTH_FAILED : UNEXPECTED_PACKET;
        if (result != OK) {
            if (opened == OK) close_connection(c);
            else { for (int i = 0; i < 2; i++) if (c->drive[i]) { fclose(c->drive[i]); c->drive[i] = NULL; } c->conn = 0; }
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int IMR_IDERSetDeviceState(unsigned int id, const int *command, int *results)
{
    pthread_mutex_lock(&lock);
    client *c = find(id);
    int result = !c ? CLIENT_NOT_FOUND : !c->conn ? CLIENT_NOT_ACTIVE : OK;
    char line[256];
    if (result == OK) {
        snprintf(line, sizeof(line), "SET %d %d %d %d\n", command[0], command[1], command[2], command[3]);
        result = send_line(c, line);
    }
    if (result == OK) result = serve_reads(c, line);
    if (result == OK && sscanf(line, "DONE %d %d", &results[0], &results[1]) != 2) result = UNEXPECTED_PACKET;
    pthread_mutex_unlock(&lock);
    return result;
}

int IMR_IDERGetSessionStatistics(unsigned int id, unsigned char *statistics)
{
    pthread_mutex_lock(&lock);
    client *c = find(id);
    int result = !c ? CLIENT_NOT_FOUND : !c->conn || c->closed ? CLIENT_NOT_ACTIVE : OK;
    if (result == OK) {
        /* error state, data transfer, reopens (16 bits at 8), errors, resets, last command length,
           KB sent, KB received, packets sent, packets received: 4 bytes each */
        unsigned int values[10] = { 0, c->in_len > 0, 0, 0, 0, c->last_length, c->sent / 1024, c->received / 1024, c->packets_sent, c->packets_received };
        memcpy(statistics, values, sizeof(values));
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int IMR_IDERCloseSession(unsigned int id)
{
    pthread_mutex_lock(&lock);
    client *c = find(id);
    int result = !c ? CLIENT_NOT_FOUND : !c->conn ? CLIENT_NOT_ACTIVE : OK;
    char line[256];
    if (result == OK && !c->closed && (result = send_line(c, "CLOSE\n")) == OK && (result = take(c, 0, line, 1)) == OK && strcmp(line, "BYE") != 0) result = UNEXPECTED_PACKET;
    if (c && c->conn) close_connection(c);
    pthread_mutex_unlock(&lock);
    return result;
}

/* The caller has read from the connection: take it, and wake whoever waits for it. */
int IMR_ReadyReadSock(unsigned int conn)
{
    unsigned char buffer[65536];
    unsigned int length = sizeof(buffer);
    int r = on_receive(buffer, &length, conn);
    pthread_mutex_lock(&lock);
    client *c = clients;
    while (c && c->conn != conn) c = c->next;
    if (c && r == OK) {
        if (length == 0) c->closed = 1;
        c->in = realloc(c->in, c->in_len + length + 1);
        memcpy(c->in + c->in_len, buffer, length);
        c->in_len += length;
        c->received += length;
        c->packets_received++;
        pthread_cond_broadcast(&c->ready);
    }
    pthread_mutex_unlock(&lock);
    return !c ? SESSION_CLOSED : r == OK ? OK : SOCKET_ERROR;
}

static void remove_client(client **link)
{
    client *c = *link;
    *link = c->next;
    if (c->conn) close_connection(c);
    pthread_cond_destroy(&c->ready);
    free(c->in);
    free(c);
}

int IMR_RemoveClient(unsigned int id)
{
    pthread_mutex_lock(&lock);
    client **link = &clients;
    while (*link && (*link)->id != id) link = &(*link)->next;
    int result = *link ? OK : CLIENT_NOT_FOUND;
    if (*link) remove_client(link);
    pthread_mutex_unlock(&lock);
    return result;
}

int IMR_RemoveAllClients(void)
{
    pthread_mutex_lock(&lock);
    int result = initialized ? OK : NOT_INITIALIZED;
    while (clients) remove_client(&clients);
    pthread_mutex_unlock(&lock);
    return result;
}

int IMR_Close(void)
{
    int result = IMR_RemoveAllClients();
    pthread_mutex_lock(&lock);
    initialized = 0;
    pthread_mutex_unlock(&lock);
    return result;
}
