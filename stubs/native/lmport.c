/* Stand-in for the native printer-port library that the tool loads as bin\brlm03a.dll (and the
 * stub helper exes as libbrlm03a.so): sends PJL to a simulated USB printer found by its queue
 * name and reads the reply, over the printer's "cable" (see cable.h). */
#include "cable.h"
#include <errno.h>
#include <stddef.h>

void *brOpenLMPrinter(const char *queue, const unsigned char *pjl, unsigned size)
{
    Cable *c = cable_open(queue);
    if (c && size > 0 && !cable_send(c, pjl, size))
    {
        int e = errno;
        cable_close(c);
        errno = e;
        return NULL;
    }
    return c;
}

int brGetLMPort(void *port, unsigned priority)
{
    (void)port;
    (void)priority;
    return 1;
}

int brReadPort(void *port, unsigned char *buf, unsigned size, unsigned *read)
{
    return cable_read(port, buf, size, read, 300);
}

void *brReleaseLMPort(void *port)
{
    return port;
}

int brCloseLMPrinter(void *port)
{
    return cable_close(port);
}
