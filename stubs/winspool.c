/* Stand-in for the Windows spooler, winspool.drv, built into libwinspool.drv.so, the name under
   which Mono looks it up. It holds only the members that PrinterService calls and hands them on
   to CUPS: a printer is a CUPS queue, its port is the queue's device-uri, and a document is one
   raw CUPS job. On failure a call returns FALSE with errno set to the Win32 error code, which Mono
   hands to Marshal.GetLastWin32Error. */
#include <cups/cups.h>
#include <errno.h>
#include "utf16.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801

typedef int BOOL;

typedef struct {
    char *name;
    http_t *http;
    int job_id;
} printer_t;

/* PRINTER_INFO_2W; only pPrinterName and pPortName are filled. */
typedef struct {
    uint16_t *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment,
        *pLocation;
    void *pDevMode;
    uint16_t *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs,
        AveragePPM;
} PRINTER_INFO_2W;

/* DOC_INFO_1W */
typedef struct {
    uint16_t *pDocName, *pOutputFile, *pDatatype;
} DOC_INFO_1W;

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

BOOL OpenPrinterW(const uint16_t *name, printer_t **handle, void *defaults)
{
    (void)defaults;
    *handle = NULL;
    char *utf8 = to_utf8(name);
    cups_dest_t *dest = utf8 ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, utf8, NULL) : NULL;
    if (!dest) {
        free(utf8);
        return fail(ERROR_INVALID_PRINTER_NAME);
    }
    cupsFreeDests(1, dest);
    printer_t *p = calloc(1, sizeof *p);
    p->name = utf8;
    *handle = p;
    return 1;
}

BOOL ClosePrinter(printer_t *p)
{
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (p->http) httpClose(p->http);
    free(p->name);
    free(p);
    return 1;
}

BOOL GetPrinterW(printer_t *p, uint32_t level, uint8_t *buf, uint32_t size, uint32_t *needed)
{
    *needed = 0;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (level != 2) return fail(ERROR_INVALID_LEVEL);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest) return fail(ERROR_INVALID_PRINTER_NAME);
    const char *uri = cupsGetOption("device-uri", dest->num_options, dest->options);
    size_t name_bytes = 0, port_bytes = 0;
    uint16_t *name = to_utf16(p->name, &name_bytes), *port = to_utf16(uri ? uri : "", &port_bytes);
    cupsFreeDests(1, dest);
    *needed = (uint32_t)(sizeof(PRINTER_INFO_2W) + name_bytes + port_bytes);
    BOOL ok = 0;
    if (!buf || size < *needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
    } else {
        PRINTER_INFO_2W *info = (PRINTER_INFO_2W *)buf;
        memset(info, 0, sizeof *info);
        info->pPrinterName = (uint16_t *)(buf + sizeof *info);
        info->pPortName = (uint16_t *)(buf + sizeof *info + name_bytes);
        memcpy(info->pPrinterName, name, name_bytes);
        memcpy(info->pPortName, port, port_bytes);
        ok = 1;
    }
    free(name);
    free(port);
    return ok;
}

BOOL StartDocPrinterW(printer_t *p, uint32_t level, DOC_INFO_1W *info)
{
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (level != 1) return fail(ERROR_INVALID_LEVEL);
    char *title = to_utf8(info ? info->pDocName : NULL);
    p->http = httpConnect2(cupsServer(), ippPort(), NULL, AF_UNSPEC, cupsEncryption(), 1, 30000, NULL);
    p->job_id = p->http ? cupsCreateJob(p->http, p->name, title ? title : "", 0, NULL) : 0;
    BOOL ok = p->job_id > 0 && cupsStartDocument(p->http, p->name, p->job_id, title, CUPS_FORMAT_RAW, 1)
        == HTTP_STATUS_CONTINUE;
    free(title);
    return ok ? 1 : fail(ERROR_GEN_FAILURE);
}

BOOL StartPagePrinter(printer_t *p)
{
    return p ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL EndPagePrinter(printer_t *p)
{
    return p ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL WritePrinter(printer_t *p, const void *data, uint32_t count, uint32_t *written)
{
    *written = 0;
    if (!p || !p->http) return fail(ERROR_INVALID_HANDLE);
    if (cupsWriteRequestData(p->http, data, count) != HTTP_STATUS_CONTINUE) return fail(ERROR_GEN_FAILURE);
    *written = count;
    return 1;
}

BOOL EndDocPrinter(printer_t *p)
{
    if (!p || !p->http) return fail(ERROR_INVALID_HANDLE);
    ipp_status_t status = cupsFinishDocument(p->http, p->name);
    httpClose(p->http);
    p->http = NULL;
    return status <= IPP_STATUS_OK_EVENTS_COMPLETE ? 1 : fail(ERROR_GEN_FAILURE);
}
