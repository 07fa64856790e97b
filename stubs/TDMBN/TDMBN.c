/*
 * Stand-in for the product's TDMBN.DLL over the PC's mobile-broadband device, which is not
 * rebuilt. The SIM is read from TDMBN_SIM.txt in the working directory, one line
 * "phone,ICCID,IMSI"; an empty file is a modem with no SIM, and no file is no device.
 * Return codes follow CalnoRex's TD_MBN_RET.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

enum { SUCCESS = 1, PARAM = 2, APPID = 3, HANDLE = 4 };

uint32_t TDMBNInit(void)
{
    return SUCCESS;
}

uint32_t TDMBNTerm(void)
{
    return SUCCESS;
}

/* Fills buff (UTF-16, bufflen characters with the terminator) with "phone,ICCID,IMSI". */
uint32_t TDMBNGetSMSInfo(uint16_t *buff, uint32_t bufflen)
{
    char line[512] = "";
    size_t len, i;
    FILE *f;

    if (!buff || bufflen == 0)
        return PARAM;
    f = fopen("TDMBN_SIM.txt", "r");
    if (!f)
        return HANDLE;
    if (!fgets(line, sizeof line, f))
        line[0] = '\0';
    fclose(f);
    len = strcspn(line, "\r\n");
    if (len >= bufflen)
        return PARAM;
    for (i = 0; i < len; i++)
        buff[i] = (unsigned char)line[i];
    buff[len] = 0;
    return SUCCESS;
}
