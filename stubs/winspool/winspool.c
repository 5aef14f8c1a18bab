/*
 * Stand-in for the Windows print spooler (winspool.drv): only the calls PrintBridgeService makes,
 * handing each job to CUPS through libcups. Mono loads it as libwinspool.Drv.so beside the caller.
 * BOOL results are C ints; a handle holds the CUPS queue name and its current job.
 */
#include <cups/cups.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    char *name;
    int job;
} printer_handle;

typedef struct {
    const char *pDocName;
    const char *pOutputFile;
    const char *pDataType;
} DOCINFOA;

int OpenPrinterA(const char *name, printer_handle **handle, void *defaults)
{
    (void)defaults;
    *handle = NULL;
    if (name == NULL)
        return 0;
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL);
    if (dest == NULL)
        return 0;
    cupsFreeDests(1, dest);
    printer_handle *h = calloc(1, sizeof *h);
    h->name = strdup(name);
    *handle = h;
    return 1;
}

int StartDocPrinterA(printer_handle *h, unsigned int level, const DOCINFOA *doc)
{
    (void)level;
    const char *title = doc && doc->pDocName ? doc->pDocName : "";
    const char *format = doc && doc->pDataType && strcmp(doc->pDataType, "TEXT") == 0
        ? CUPS_FORMAT_TEXT : CUPS_FORMAT_RAW;
    h->job = cupsCreateJob(CUPS_HTTP_DEFAULT, h->name, title, 0, NULL);
    if (h->job == 0)
        return 0;
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, h->name, h->job, title, format, 1) != HTTP_STATUS_CONTINUE) {
        cupsCancelJob(h->name, h->job);
        h->job = 0;
        return 0;
    }
    return h->job;
}

int StartPagePrinter(printer_handle *h) { return h != NULL; }

int EndPagePrinter(printer_handle *h) { return h != NULL; }

int WritePrinter(printer_handle *h, const void *bytes, unsigned int count, unsigned int *written)
{
    *written = 0;
    if (h->job == 0 || cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) != HTTP_STATUS_CONTINUE)
        return 0;
    *written = count;
    return 1;
}

int EndDocPrinter(printer_handle *h)
{
    if (h->job == 0)
        return 0;
    h->job = 0;
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, h->name) == IPP_STATUS_OK;
}

int ClosePrinter(printer_handle *h)
{
    if (h == NULL)
        return 0;
    free(h->name);
    free(h);
    return 1;
}
