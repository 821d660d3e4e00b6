/*
 * Stand-in for the Windows spooler's winspool.drv, for running PrinterManager's USB printing under
 * Mono on Linux. Not part of the program. It serves the calls ESCPOSPrinter makes and hands each
 * document's bytes unchanged to the CUPS queue of the same name, as a raw job through libcups:
 * OpenPrinter succeeds only for an existing queue, StartDocPrinter opens a job, WritePrinter sends
 * the bytes, EndDocPrinter finishes the job. Strings arrive from Mono as UTF-8.
 *
 * Build: gcc -shared -fPIC -o stubs/bin/libwinspool.drv.so stubs/winspool.c -l:libcups.so.2
 * Mono finds libwinspool.drv.so beside the exe or on LD_LIBRARY_PATH.
 */
#include <errno.h>
#include <stdlib.h>
#include <string.h>

/* The few libcups calls used here (libcups2; the default connection is a null http_t *). */
typedef struct { char *name; char *value; } cups_option_t;
void *cupsGetNamedDest(void *http, const char *name, const char *instance);
void cupsFreeDests(int num_dests, void *dests);
int cupsCreateJob(void *http, const char *name, const char *title, int num_options, cups_option_t *options);
int cupsStartDocument(void *http, const char *name, int job_id, const char *docname, const char *format, int last_document);
int cupsWriteRequestData(void *http, const char *buffer, size_t length);
int cupsFinishDocument(void *http, const char *name);
int cupsCancelJob2(void *http, const char *name, int job_id, int purge);

#define HTTP_STATUS_CONTINUE 100
#define IPP_STATUS_REDIRECTION_OTHER_SITE 0x0200 /* below this an IPP status is success */

typedef struct { char *pDocName; char *pOutputFile; char *pDataType; } DOC_INFO_1;
typedef struct { char *name; int job_id; } printer_t;

int OpenPrinter(const char *name, printer_t **handle, void *defaults)
{
    void *dest = name ? cupsGetNamedDest(NULL, name, NULL) : NULL;
    (void)defaults;
    *handle = NULL;
    if (!dest) {
        errno = ENOENT;
        return 0;
    }
    cupsFreeDests(1, dest);
    *handle = calloc(1, sizeof(printer_t));
    (*handle)->name = strdup(name);
    return 1;
}

int ClosePrinter(printer_t *printer)
{
    if (!printer)
        return 0;
    if (printer->job_id)
        cupsCancelJob2(NULL, printer->name, printer->job_id, 0);
    free(printer->name);
    free(printer);
    return 1;
}

int StartDocPrinter(printer_t *printer, int level, DOC_INFO_1 *info)
{
    const char *title = info && info->pDocName ? info->pDocName : "document";
    (void)level;
    if (!printer || printer->job_id)
        return 0;
    int job_id = cupsCreateJob(NULL, printer->name, title, 0, NULL);
    if (job_id <= 0)
        return 0;
    if (cupsStartDocument(NULL, printer->name, job_id, title, "application/vnd.cups-raw", 1) != HTTP_STATUS_CONTINUE) {
        cupsCancelJob2(NULL, printer->name, job_id, 0);
        return 0;
    }
    printer->job_id = job_id;
    return job_id;
}

int StartPagePrinter(printer_t *printer)
{
    return printer && printer->job_id;
}

int EndPagePrinter(printer_t *printer)
{
    return printer && printer->job_id;
}

int WritePrinter(printer_t *printer, const char *bytes, int count, int *written)
{
    *written = 0;
    if (!printer || !printer->job_id || count < 0)
        return 0;
    if (cupsWriteRequestData(NULL, bytes, (size_t)count) != HTTP_STATUS_CONTINUE)
        return 0;
    *written = count;
    return 1;
}

int EndDocPrinter(printer_t *printer)
{
    if (!printer || !printer->job_id)
        return 0;
    printer->job_id = 0;
    return cupsFinishDocument(NULL, printer->name) < IPP_STATUS_REDIRECTION_OTHER_SITE;
}
