/* Stand-in helper shared by the printer-port and spooler stand-ins (lmport.c, spooler.c): the
 * "cable" of a simulated USB printer, a raw byte stream on 127.0.0.1:port found by the printer
 * queue name in the devices file. */
#ifndef CABLE_H
#define CABLE_H

typedef struct Cable Cable;

/* Connects to the queue's cable; NULL with errno set (ENOENT: no such queue). */
Cable *cable_open(const char *queue);
/* Sends all bytes; 1, or 0 with errno set. */
int cable_send(Cable *c, const void *data, unsigned size);
/* Waits up to wait_ms for data: 1 with *got bytes (0 when none came), 0 with errno set when
 * the connection is closed or broken. */
int cable_read(Cable *c, unsigned char *buf, unsigned size, unsigned *got, int wait_ms);
/* Ends the job: shuts down writing, reads until the device closes (at most ~2 s), frees. */
int cable_close(Cable *c);

#endif
