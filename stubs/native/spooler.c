/* Stand-in for the print spooler functions of winspool.drv: a RAW job written to a printer
 * queue goes straight to that simulated USB printer's "cable" (see cable.h). */
#include "cable.h"
#include <errno.h>
#include <stddef.h>

typedef struct
{
    char *pDocName;
    char *pOutputFile;
    char *pDatatype;
} DOC_INFO_1;

int OpenPrinter(const char *name, void **printer, void *defaults)
{
    (void)defaults;
    *printer = cable_open(name);
    return *printer != NULL;
}

unsigned StartDocPrinter(void *printer, int level, DOC_INFO_1 *info)
{
    static unsigned job;
    (void)info;
    if (!printer || level != 1)
    {
        errno = EINVAL;
        return 0;
    }
    return __sync_add_and_fetch(&job, 1);
}

int WritePrinter(void *printer, void *bytes, int count, int *written)
{
    *written = 0;
    if (!printer || count < 0 || !cable_send(printer, bytes, (unsigned)count))
        return 0;
    *written = count;
    return 1;
}

int EndDocPrinter(void *printer)
{
    return printer != NULL;
}

int ClosePrinter(void *printer)
{
    return cable_close(printer);
}
