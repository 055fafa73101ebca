/* Stand-in for the scale vendor's native Dibalscop.dll (Dibal/Dalbebex scale communication), built with gcc by
   Dibalscop.targets to a shared library named exactly Dibalscop.dll.
   Callers: 001 RentaRa ImagePalletized (MultiImageSendBytes) and 005 AlreLix DalbebexScaleWrapper (ItemsSend, ItemsSend2,
   RegistersSend; DataSend, DataSend2, ReadRegister and CancelReadRegister are declared there but never called).
   It sends what it is given to each scale over TCP at IpAddress:txPort as 130-byte registers (2-digit address + 128),
   then waits until the scale closes the connection, and answers in the form the callers parse. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <poll.h>
#include <arpa/inet.h>
#include <sys/socket.h>
#include <sys/time.h>

#define TIMEOUT 10
#define RLEN 512

typedef struct { int masterAddress; const char *IpAddress; int txPort, rxPort; const char *model, *display, *section; int group; const char *logsPath; } DScale;
typedef struct { int code, directKey; double price; const char *itemName; int type, section; const char *expiryDate; int alterPrice, number, priceFactor; const char *textG; } DItem;
typedef struct { char action; int code, directKey; double price; const char *itemName, *itemName2; int type, section, labelFormat, EAN13Format, VATType; double offerPrice; const char *expiryDate, *extraDate; double tare; const char *EANScanner; int productClass, productDirectNumber, alterPrice; const char *textG; } DItem2;
typedef struct { const char *reg; int sendCompleted; } DReg;

static __thread char result[4096];

static void append(char *dst, size_t cap, const char *text)
{
    size_t n = strlen(dst);
    snprintf(dst + n, cap - n, "%s%s", n ? "; " : "", text);
}

/* connect, send y recv con SO_SNDTIMEO/SO_RCVTIMEO no se reanudan tras una señal: fallan con EINTR. Bajo Mono el
   recolector interrumpe así al hilo que llama; la conexión sigue en curso y se espera a que termine. */
static int connect_finished(int fd)
{
    struct pollfd p = { fd, POLLOUT, 0 };
    int e = ETIMEDOUT;
    socklen_t l = sizeof e;
    while (poll(&p, 1, TIMEOUT * 1000) < 0 && errno == EINTR) { }
    if (p.revents) getsockopt(fd, SOL_SOCKET, SO_ERROR, &e, &l);
    errno = e;
    return e ? -1 : 0;
}

/* Envía len bytes a la báscula; devuelve los bytes enviados y deja en err el texto del error ("" si fue bien). */
static int send_to_scale(const DScale *s, const char *data, int len, char *err, size_t errlen)
{
    struct sockaddr_in a = { 0 };
    struct timeval tv = { TIMEOUT, 0 };
    char buf[256];
    int fd, sent = 0;
    ssize_t n;
    const char *ip = s->IpAddress ? s->IpAddress : "";

    *err = 0;
    a.sin_family = AF_INET;
    a.sin_port = htons((unsigned short)s->txPort);
    if (inet_pton(AF_INET, ip, &a.sin_addr) != 1) {
        snprintf(err, errlen, "-14.Scale IP format error %s", ip);
        return 0;
    }
    fd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv); /* en Linux también limita connect */
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    if (connect(fd, (struct sockaddr *)&a, sizeof a) != 0 && (errno != EINTR || connect_finished(fd) != 0)) {
        snprintf(err, errlen, "%s %s:%d", errno == EINPROGRESS || errno == EAGAIN || errno == ETIMEDOUT ? "-10.Connection timeout" : "-11.Connection error", ip, s->txPort);
        close(fd);
        return 0;
    }
    while (sent < len) {
        n = send(fd, data + sent, (size_t)(len - sent), MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) break;
        sent += (int)n;
    }
    shutdown(fd, SHUT_WR);
    while ((n = recv(fd, buf, sizeof buf, 0)) > 0 || (n < 0 && errno == EINTR)) { } /* la báscula cierra cuando lo ha recibido todo */
    close(fd);
    if (sent < len) snprintf(err, errlen, "-4.Network error %s:%d", ip, s->txPort);
    return sent;
}

/* 001: los registros de imagen ya llevan la dirección. Respuesta "{código}{mensaje}{posición de error#...}". */
const char *MultiImageSendBytes(DScale *scales, int numberScales, unsigned char *registers, int numberOfBytes, int showWindow, int closeTime)
{
    char msg[2048] = "", pos[1024] = "", err[256];
    int i, code = 0;

    for (i = 0; i < numberScales; i++) {
        int sent = send_to_scale(&scales[i], (const char *)registers, numberOfBytes, err, sizeof err);
        if (*err) { code = -1; append(msg, sizeof msg, err); }
        snprintf(pos + strlen(pos), sizeof pos - strlen(pos), "%d#", sent);
    }
    snprintf(result, sizeof result, "{%d}{%s}{%s}", code, code ? msg : "OK", pos);
    return result;
}

/* 005: cada registro de texto va como dirección de 2 cifras + registro (128). Respuesta "OK" o los errores. */
static const char *send_registers(DScale *scales, int numberScales, const char *regs, int count)
{
    char err[256];
    char *buf = malloc((size_t)count * (RLEN + 2) + 1);
    int i, r;

    result[0] = 0;
    for (i = 0; i < numberScales; i++) {
        int len = 0;
        for (r = 0; r < count; r++)
            len += sprintf(buf + len, "%02d%-128s", scales[i].masterAddress % 100, regs + (size_t)r * RLEN);
        send_to_scale(&scales[i], buf, len, err, sizeof err);
        if (*err) append(result, sizeof result, err);
    }
    free(buf);
    if (!*result) strcpy(result, "OK");
    return result;
}

/* Registro de artículo "AG" + acción, con la disposición que escribe 005 (ScaleApiHelper.BuildRegisters). */
static void item_register(char *dst, char action, int code, int directKey, double price, const char *name, const char *name2, int type, int section, int labelFormat, const char *ean, int eanFormat)
{
    snprintf(dst, RLEN, "AG%c%06d%03d%07ld%-20.20s%-20.20s%d%04d00%02d%026d%-13.13s00000%d%015d", action, code, directKey,
             (long)(price * 100 + 0.5), name ? name : "", name2 ? name2 : "", type, section, labelFormat, 0, ean ? ean : "", eanFormat, 0);
}

const char *ItemsSend(DScale *scales, int numberScales, DItem *items, int numberItems, int showWindow, int closeTime)
{
    char *regs = calloc((size_t)numberItems + 1, RLEN);
    int i;

    for (i = 0; i < numberItems; i++)
        item_register(regs + (size_t)i * RLEN, 'M', items[i].code, items[i].directKey, items[i].price, items[i].itemName, "", items[i].type, items[i].section, 0, "", 0);
    send_registers(scales, numberScales, regs, numberItems);
    free(regs);
    return result;
}

const char *ItemsSend2(DScale *scales, int numberScales, DItem2 *items, int numberItems, int showWindow, int closeTime)
{
    char *regs = calloc((size_t)numberItems + 1, RLEN);
    int i;

    for (i = 0; i < numberItems; i++)
        item_register(regs + (size_t)i * RLEN, items[i].action, items[i].code, items[i].directKey, items[i].price, items[i].itemName, items[i].itemName2,
                      items[i].type, items[i].section, items[i].labelFormat, items[i].EANScanner, items[i].EAN13Format);
    send_registers(scales, numberScales, regs, numberItems);
    free(regs);
    return result;
}

/* Devuelve memoria de malloc: el marshaller de .NET libera la cadena devuelta. */
char *RegistersSend(DScale *scales, int numberScales, DReg *registers, int numberRegisters, int showWindow, int closeTime)
{
    char *regs = calloc((size_t)numberRegisters + 1, RLEN);
    int i;

    for (i = 0; i < numberRegisters; i++)
        snprintf(regs + (size_t)i * RLEN, RLEN, "%s", registers[i].reg ? registers[i].reg : "");
    send_registers(scales, numberScales, regs, numberRegisters);
    free(regs);
    return strdup(result);
}

/* Declaradas por 005 y nunca llamadas: nada que enviar ni que leer. */
const char *DataSend(void) { return ""; }
const char *DataSend2(void) { return ""; }
int ReadRegister(int *serverHandle, unsigned char *reg, const char *scaleIpAddress, int scalePortTx, const char *pcIpAddress, int pcPortRx, int timeOut, const char *pathLogs) { return 0; }
int CancelReadRegister(int *serverHandle, const char *pathLogs) { return 0; }
