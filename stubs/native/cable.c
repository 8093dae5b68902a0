/* Stand-in helper shared by the printer-port and spooler stand-ins: the "cable" of a simulated
 * USB printer (see cable.h). The devices file is $LSM_STANDINS, else devices.conf in the folder
 * of this library or in its parent. */
#define _GNU_SOURCE
#include "cable.h"
#include <arpa/inet.h>
#include <dlfcn.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

struct Cable
{
    int fd;
};

static FILE *open_devices_file(void)
{
    const char *env = getenv("LSM_STANDINS");
    if (env && *env)
        return fopen(env, "r");
    Dl_info info;
    char path[4096];
    if (!dladdr((void *)cable_open, &info) || !info.dli_fname)
        return NULL;
    snprintf(path, sizeof(path), "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    if (!slash)
        return fopen("devices.conf", "r");
    strcpy(slash + 1, "devices.conf");
    FILE *f = fopen(path, "r");
    if (f)
        return f;
    *slash = 0;
    slash = strrchr(path, '/');
    if (!slash)
        return fopen("../devices.conf", "r");
    strcpy(slash + 1, "devices.conf");
    return fopen(path, "r");
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n')
        s++;
    size_t n = strlen(s);
    while (n > 0 && (s[n - 1] == ' ' || s[n - 1] == '\t' || s[n - 1] == '\r' || s[n - 1] == '\n'))
        s[--n] = 0;
    return s;
}

/* The cable port of the usb device with this queue name; 0 when there is none. */
static int find_port(const char *queue)
{
    FILE *f = open_devices_file();
    if (!f)
        return 0;
    char line[4096];
    int found = 0;
    while (!found && fgets(line, sizeof(line), f))
    {
        char *l = trim(line);
        if (*l == 0 || *l == '#')
            continue;
        int usb = 0, match = 0, port = 0;
        for (char *field = strtok(l, ";"); field; field = strtok(NULL, ";"))
        {
            char *eq = strchr(field, '=');
            if (!eq)
                continue;
            *eq = 0;
            char *key = trim(field), *value = trim(eq + 1);
            if (strcmp(key, "kind") == 0)
                usb = strcmp(value, "usb") == 0;
            else if (strcmp(key, "queue") == 0)
                match = strcmp(value, queue) == 0;
            else if (strcmp(key, "port") == 0)
                port = atoi(value);
        }
        if (usb && match && port > 0)
            found = port;
    }
    fclose(f);
    return found;
}

Cable *cable_open(const char *queue)
{
    int port = queue ? find_port(queue) : 0;
    if (port == 0)
    {
        errno = ENOENT;
        return NULL;
    }
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return NULL;
    struct sockaddr_in addr = {0};
    addr.sin_family = AF_INET;
    addr.sin_port = htons((unsigned short)port);
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (connect(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0)
    {
        int e = errno;
        close(fd);
        errno = e;
        return NULL;
    }
    Cable *c = malloc(sizeof(Cable));
    c->fd = fd;
    return c;
}

int cable_send(Cable *c, const void *data, unsigned size)
{
    const char *p = data;
    while (size > 0)
    {
        ssize_t n = send(c->fd, p, size, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return 0;
        p += n;
        size -= (unsigned)n;
    }
    return 1;
}

int cable_read(Cable *c, unsigned char *buf, unsigned size, unsigned *got, int wait_ms)
{
    struct pollfd pfd = {c->fd, POLLIN, 0};
    *got = 0;
    int ready = poll(&pfd, 1, wait_ms);
    if (ready < 0)
        return 0;
    if (ready == 0)
        return 1;
    ssize_t n = recv(c->fd, buf, size, 0);
    if (n == 0)
        errno = ECONNRESET;
    if (n <= 0)
        return 0;
    *got = (unsigned)n;
    return 1;
}

int cable_close(Cable *c)
{
    if (!c)
        return 0;
    shutdown(c->fd, SHUT_WR);
    unsigned char buf[4096];
    unsigned got;
    /* Until the device closes its side: at most 20 reads of up to 100 ms each. */
    for (int i = 0; i < 20; i++)
    {
        if (!cable_read(c, buf, sizeof(buf), &got, 100))
            break;
    }
    close(c->fd);
    free(c);
    return 1;
}
