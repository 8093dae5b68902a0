/* Stand-in for the native SNMP client library that the tool loads as bin\BrMuSNMP.dll (and the
 * stub helper exes as libBrMuSNMP.so): a small SNMPv1 client, Get and Set over UDP port 161 with
 * BER encoding. Values: INTEGER, OCTET STRING, NULL, OBJECT IDENTIFIER; Counter, Gauge and
 * TimeTicks are read as integers.
 * Load returns 0 (ok), the answer's error-status (1..5), 100 (no answer in the wait time),
 * 101 (socket error), 102 (answer undecodable) or 103 (request unencodable). */
#include <netdb.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

typedef struct
{
    char oid[512];
    unsigned char byteval[256];
    int integer;
    int messtype;
} Oiddata;

enum { T_INTEGER = 0x02, T_OCTETS = 0x04, T_NULL = 0x05, T_OID = 0x06, T_SEQUENCE = 0x30,
       T_COUNTER = 0x41, T_GAUGE = 0x42, T_TIMETICKS = 0x43,
       PDU_GET = 0xA0, PDU_RESPONSE = 0xA2, PDU_SET = 0xA3 };

enum { LOAD_OK = 0, LOAD_TIMEOUT = 100, LOAD_SOCKET = 101, LOAD_DECODE = 102, LOAD_ENCODE = 103 };

typedef struct
{
    char community[256];
    unsigned operation; /* 0 get, 1 set */
    unsigned reqid;
    char addr[256];
    int wait_ms;
    int count;
    Oiddata *vars;      /* the request, replaced by the answer after Load */
    int answered;
} Session;

/* Growing byte buffer for the encoder. */
typedef struct
{
    unsigned char *p;
    size_t len, cap;
} Buf;

static void put(Buf *b, const void *data, size_t n)
{
    if (b->len + n > b->cap)
    {
        b->cap = (b->len + n) * 2 + 64;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->len, data, n);
    b->len += n;
}

static void put_tlv(Buf *b, unsigned char tag, const unsigned char *data, size_t n)
{
    unsigned char head[6];
    size_t h = 0;
    head[h++] = tag;
    if (n < 0x80)
        head[h++] = (unsigned char)n;
    else if (n < 0x100)
    {
        head[h++] = 0x81;
        head[h++] = (unsigned char)n;
    }
    else
    {
        head[h++] = 0x82;
        head[h++] = (unsigned char)(n >> 8);
        head[h++] = (unsigned char)n;
    }
    put(b, head, h);
    put(b, data, n);
}

/* Wraps inner as the content of tag and frees inner. */
static void wrap(Buf *out, unsigned char tag, Buf *inner)
{
    put_tlv(out, tag, inner->p, inner->len);
    free(inner->p);
    memset(inner, 0, sizeof(*inner));
}

static void put_int(Buf *b, long v)
{
    unsigned char d[8];
    int n = 8;
    for (int i = 7; i >= 0; i--, v >>= 8)
        d[i] = (unsigned char)v;
    /* Minimal two's complement form. */
    int s = 0;
    while (s < 7 && ((d[s] == 0 && !(d[s + 1] & 0x80)) || (d[s] == 0xFF && (d[s + 1] & 0x80))))
        s++;
    put_tlv(b, T_INTEGER, d + s, n - s);
}

/* Encodes dotted OID text; 0 when it is not a valid OID. */
static int put_oid(Buf *b, const char *text)
{
    unsigned long sub[128];
    int n = 0;
    const char *p = text;
    while (*p)
    {
        char *end;
        if (*p < '0' || *p > '9' || n == 128)
            return 0;
        sub[n++] = strtoul(p, &end, 10);
        if (sub[n - 1] > 0xFFFFFFFFUL)
            return 0;
        p = end;
        if (*p == '.' && p[1])
            p++;
        else if (*p)
            return 0;
    }
    if (n < 2 || sub[0] > 2 || (sub[0] < 2 && sub[1] >= 40))
        return 0;
    unsigned char d[128 * 5];
    size_t len = 0;
    for (int i = 1; i < n; i++)
    {
        unsigned long v = i == 1 ? sub[0] * 40 + sub[1] : sub[i];
        unsigned char t[5];
        int k = 0;
        do
        {
            t[k++] = v & 0x7F;
            v >>= 7;
        } while (v);
        while (k-- > 0)
            d[len++] = t[k] | (k ? 0x80 : 0);
    }
    put_tlv(b, T_OID, d, len);
    return 1;
}

/* Builds the request message; 0 when a varbind cannot be encoded. */
static int encode(Session *s, Buf *msg)
{
    Buf list = {0}, pdu = {0}, body = {0};
    int ok = 1;
    for (int i = 0; i < s->count && ok; i++)
    {
        Oiddata *d = &s->vars[i];
        Buf vb = {0};
        ok = memchr(d->oid, 0, sizeof(d->oid)) != NULL && put_oid(&vb, d->oid);
        if (ok && s->operation == 1 && d->messtype == T_INTEGER)
            put_int(&vb, d->integer);
        else if (ok && s->operation == 1 && d->messtype == T_OCTETS)
        {
            ok = d->integer >= 0 && d->integer <= (int)sizeof(d->byteval);
            if (ok)
                put_tlv(&vb, T_OCTETS, d->byteval, (size_t)d->integer);
        }
        else if (ok && (s->operation == 0 || d->messtype == T_NULL))
            put_tlv(&vb, T_NULL, NULL, 0);
        else
            ok = 0;
        wrap(&list, T_SEQUENCE, &vb);
    }
    put_int(&pdu, (long)s->reqid);
    put_int(&pdu, 0);
    put_int(&pdu, 0);
    wrap(&pdu, T_SEQUENCE, &list);
    put_int(&body, 0); /* version-1 */
    put_tlv(&body, T_OCTETS, (const unsigned char *)s->community, strlen(s->community));
    wrap(&body, s->operation == 1 ? PDU_SET : PDU_GET, &pdu);
    wrap(msg, T_SEQUENCE, &body);
    return ok;
}

/* Reads one TLV at *p (before end); returns 0 when it does not fit. */
static int get_tlv(const unsigned char **p, const unsigned char *end, int *tag,
                   const unsigned char **content, size_t *len)
{
    const unsigned char *q = *p;
    if (end - q < 2)
        return 0;
    *tag = *q++;
    size_t n = *q++;
    if (n & 0x80)
    {
        int k = n & 0x7F;
        if (k < 1 || k > 4 || end - q < k)
            return 0;
        for (n = 0; k > 0; k--)
            n = (n << 8) | *q++;
    }
    if ((size_t)(end - q) < n)
        return 0;
    *content = q;
    *len = n;
    *p = q + n;
    return 1;
}

static int get_int(const unsigned char **p, const unsigned char *end, long *v)
{
    int tag;
    const unsigned char *c;
    size_t n;
    if (!get_tlv(p, end, &tag, &c, &n) || tag != T_INTEGER || n < 1 || n > 5)
        return 0;
    *v = (c[0] & 0x80) ? -1 : 0;
    for (size_t i = 0; i < n; i++)
        *v = (*v << 8) | c[i];
    return 1;
}

/* Fills d from one answer value. */
static int get_value(int tag, const unsigned char *c, size_t n, Oiddata *d)
{
    memset(d->byteval, 0, sizeof(d->byteval));
    d->integer = 0;
    d->messtype = tag;
    switch (tag)
    {
    case T_INTEGER:
    case T_COUNTER:
    case T_GAUGE:
    case T_TIMETICKS:
    {
        if (n < 1 || n > 5)
            return 0;
        long v = (tag == T_INTEGER && (c[0] & 0x80)) ? -1 : 0;
        for (size_t i = 0; i < n; i++)
            v = (v << 8) | c[i];
        d->integer = (int)(unsigned)v;
        d->messtype = T_INTEGER;
        return 1;
    }
    case T_NULL:
        return 1;
    case T_OID:
    {
        char text[1024];
        size_t len = 0;
        unsigned long v = 0;
        for (size_t i = 0; i < n; i++)
        {
            v = (v << 7) | (c[i] & 0x7F);
            if (c[i] & 0x80)
                continue;
            if (len == 0)
                len = snprintf(text, sizeof(text), "%lu.%lu", v < 80 ? v / 40 : 2, v < 80 ? v % 40 : v - 80);
            else if (len < sizeof(text))
                len += snprintf(text + len, sizeof(text) - len, ".%lu", v);
            v = 0;
        }
        if (len >= sizeof(text))
            len = sizeof(text) - 1;
        memcpy(d->byteval, text, len < sizeof(d->byteval) ? len : sizeof(d->byteval));
        d->integer = (int)len;
        return 1;
    }
    default:
        /* OCTET STRING and any other type: the raw bytes; integer is the full length. */
        memcpy(d->byteval, c, n < sizeof(d->byteval) ? n : sizeof(d->byteval));
        d->integer = (int)n;
        return 1;
    }
}

/* Decodes an answer: the Load code, or -1 when it answers another request. */
static int decode(Session *s, const unsigned char *p, size_t size)
{
    const unsigned char *end = p + size, *c, *q;
    int tag;
    size_t n;
    long version, reqid, status, index;
    if (!get_tlv(&p, end, &tag, &c, &n) || tag != T_SEQUENCE)
        return LOAD_DECODE;
    end = c + n;
    p = c;
    if (!get_int(&p, end, &version) || !get_tlv(&p, end, &tag, &c, &n) || tag != T_OCTETS)
        return LOAD_DECODE;
    if (!get_tlv(&p, end, &tag, &c, &n) || tag != PDU_RESPONSE)
        return LOAD_DECODE;
    end = c + n;
    p = c;
    if (!get_int(&p, end, &reqid) || !get_int(&p, end, &status) || !get_int(&p, end, &index))
        return LOAD_DECODE;
    if ((unsigned)reqid != s->reqid)
        return -1;
    if (status != 0)
        return (int)status;
    if (!get_tlv(&p, end, &tag, &c, &n) || tag != T_SEQUENCE)
        return LOAD_DECODE;
    end = c + n;
    p = c;
    for (int i = 0; i < s->count; i++)
    {
        const unsigned char *vc;
        size_t vn;
        if (!get_tlv(&p, end, &tag, &c, &n) || tag != T_SEQUENCE)
            return LOAD_DECODE;
        q = c;
        if (!get_tlv(&q, c + n, &tag, &vc, &vn) || tag != T_OID)
            return LOAD_DECODE;
        if (!get_tlv(&q, c + n, &tag, &vc, &vn) || !get_value(tag, vc, vn, &s->vars[i]))
            return LOAD_DECODE;
    }
    return LOAD_OK;
}

static long now_ms(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return tv.tv_sec * 1000L + tv.tv_usec / 1000;
}

int WinsockStart(void)
{
    return 1;
}

void WinsockClose(void)
{
}

void Init(const char *community, unsigned operation, int af, unsigned reqid, void **session)
{
    (void)af; /* IPv4 only */
    Session *s = calloc(1, sizeof(Session));
    if (s)
    {
        snprintf(s->community, sizeof(s->community), "%s", community ? community : "");
        s->operation = operation;
        s->reqid = reqid;
        s->wait_ms = 2000;
    }
    *session = s;
}

void SetAddress(const char *addr, void *session)
{
    Session *s = session;
    snprintf(s->addr, sizeof(s->addr), "%s", addr ? addr : "");
}

void SetWaitTime(int sec, int msec, void *session)
{
    ((Session *)session)->wait_ms = sec * 1000 + msec;
}

int SetOidMess(Oiddata *d, int len, void *session)
{
    Session *s = session;
    if (!s || !d || len <= 0)
        return 0;
    free(s->vars);
    s->vars = malloc(sizeof(Oiddata) * len);
    if (!s->vars)
        return 0;
    memcpy(s->vars, d, sizeof(Oiddata) * len);
    s->count = len;
    s->answered = 0;
    return 1;
}

int Load(void *session)
{
    Session *s = session;
    Buf msg = {0};
    if (!s || s->count == 0 || !encode(s, &msg))
    {
        free(msg.p);
        return LOAD_ENCODE;
    }

    struct addrinfo hints = {0}, *ai = NULL;
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_DGRAM;
    int fd = -1;
    if (getaddrinfo(s->addr, "161", &hints, &ai) != 0
        || (fd = socket(AF_INET, SOCK_DGRAM, 0)) < 0
        || sendto(fd, msg.p, msg.len, 0, ai->ai_addr, ai->ai_addrlen) != (ssize_t)msg.len)
    {
        free(msg.p);
        if (ai)
            freeaddrinfo(ai);
        if (fd >= 0)
            close(fd);
        return LOAD_SOCKET;
    }
    free(msg.p);
    struct sockaddr_in to = *(struct sockaddr_in *)ai->ai_addr;
    freeaddrinfo(ai);

    /* Waits for the answer from the device's port; anything else is ignored. */
    int result = LOAD_TIMEOUT;
    long deadline = now_ms() + s->wait_ms;
    unsigned char answer[65536];
    for (;;)
    {
        long left = deadline - now_ms();
        struct pollfd pfd = {fd, POLLIN, 0};
        if (poll(&pfd, 1, left > 0 ? (int)left : 0) <= 0)
            break;
        struct sockaddr_in from;
        socklen_t fromlen = sizeof(from);
        ssize_t n = recvfrom(fd, answer, sizeof(answer), 0, (struct sockaddr *)&from, &fromlen);
        if (n < 0 || from.sin_addr.s_addr != to.sin_addr.s_addr || from.sin_port != to.sin_port)
            continue;
        int code = decode(s, answer, (size_t)n);
        if (code >= 0)
        {
            result = code;
            break;
        }
    }
    close(fd);
    s->answered = result == LOAD_OK;
    return result;
}

int GetValuesEx(Oiddata *d, int len, void *session)
{
    Session *s = session;
    if (!s || !d || !s->answered || len <= 0 || len > s->count)
        return 0;
    for (int i = 0; i < len; i++)
    {
        memcpy(d[i].byteval, s->vars[i].byteval, sizeof(d[i].byteval));
        d[i].integer = s->vars[i].integer;
        d[i].messtype = s->vars[i].messtype;
    }
    return 1;
}

void Quit(void *session)
{
    Session *s = session;
    if (s)
    {
        free(s->vars);
        free(s);
    }
}
