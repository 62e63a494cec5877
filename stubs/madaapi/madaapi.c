/* Stand-in for the GeIdea terminal's driver madaapi_v1_7.dll: the terminal is a device and is not rebuilt.
   It acts as one terminal with a card presented. Environment variables:
   MADAAPI_PORT    the terminal's port number; a call on another port returns -3 (not able to open port)
   MADAAPI_RESULT  when set, returned instead of a transaction, with nothing filled
   MADAAPI_RSPCODE the response code of the transaction (default 000)
   MADAAPI_SCHEME  the card scheme's code (default P1, mada) */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

static int stan;

static const char *env(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value ? value : fallback;
}

intptr_t api_RequestCOMTrxn(int port, int rate, int x, int y, int z, char *inOutBuff, unsigned char *intval, int trnxType,
    char *panNo, char *purAmount, char *stanNo, char *dataTime, char *expDate, char *trxRrn, char *authCode, char *rspCode,
    char *terminalId, char *schemeId, char *merchantId, char *addtlAmount, char *ecrrefno, char *version,
    uint16_t *outResp, unsigned char *outRespLen)
{
    if (getenv("MADAAPI_PORT") && atoi(getenv("MADAAPI_PORT")) != port)
        return -3;
    if (getenv("MADAAPI_RESULT"))
        return atoi(getenv("MADAAPI_RESULT"));

    int amountLen = intval[0];
    char *semicolon = memchr(inOutBuff, ';', amountLen);
    if (semicolon)
        amountLen = semicolon - inOutBuff;
    snprintf(purAmount, 13, "%.*s", amountLen, inOutBuff);

    time_t now = time(NULL);
    strftime(dataTime, 13, "%Y%m%d%H%M", localtime(&now));
    stan++;
    snprintf(stanNo, 7, "%06d", stan);
    snprintf(trxRrn, 13, "%.6s%06d", dataTime + 2, stan);
    snprintf(authCode, 7, "%.2s%04d", dataTime + 6, stan % 10000);
    snprintf(rspCode, 4, "%s", env("MADAAPI_RSPCODE", "000"));
    snprintf(panNo, 23, "%s", "588845******1234");
    snprintf(terminalId, 17, "%s", "0001000100010001");
    snprintf(schemeId, 3, "%s", env("MADAAPI_SCHEME", "P1"));
    return 0;
}
