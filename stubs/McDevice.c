/* Stand-in for the native device library: a TEE device behind its MC-API, kept in this
 * process's memory, with only the calls that the wrapper in src/McApi.cs makes. Provisioning
 * fetches the Service Enabler's answer for an spid over HTTP, at the address set by setSeAddress.
 * Return values are those of CommandResult. */
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

enum { OK = 0, ERROR_NETWORK = 2, ERROR_INTERNAL = 3, MAX_TLTS = 16, MAX_SPS = 64 };
enum { UNREGISTERED = 0, REGISTERED = 1 };
enum { CONNECTING_SERVICE_ENABLER = 1, AUTHENTICATING_SOC, CREATING_ROOT_CONTAINER, AUTHENTICATING_ROOT,
       CREATING_SP_CONTAINER, FINISHED_PROVISIONING, ERROR_STATE, INSTALL_TRUSTLET = 0xFEAD, THREAD_EXITING = 0xDEAD };

typedef struct { char productId[64]; uint32_t versions[8]; } mcVersionInfo_t;
typedef struct { uint32_t sipId; uint8_t data[12]; } mcSuid_t;
typedef struct { uint8_t uuid[16]; int32_t state; } TltContainerData;
typedef struct { int32_t state; int32_t nbrOfTlts; TltContainerData tlts[MAX_TLTS]; } SpContainerStructure;
typedef struct { int32_t ignoreError; uint32_t ret, intRet, id; } CommonMessage;
typedef struct { uint32_t length; uint8_t *contentP; CommonMessage hdr; } CmpMessage;
typedef struct { uint8_t *trustletP; uint32_t trustletSize; } tltInfo_t;
typedef void (*provisioningCallback)(uint32_t state, int32_t error, tltInfo_t *tltInfo);

static const mcVersionInfo_t version = { "TEE device stand-in", { 0x10000, 0x20000, 0x20000, 0x20000, 1, 0x10000, 0x10000, 0x10000 } };
static const mcSuid_t suid = { 0x5354, { 0x52, 0x4f, 0x4f, 0x54, 0x50, 0x41, 0x2d, 0x44, 0x45, 0x56, 0x00, 0x01 } };
static int rootState = UNREGISTERED;
static struct { uint32_t spid; SpContainerStructure cs; } sps[MAX_SPS];
static int spCount;
static char seAddress[512];

int getVersion(mcVersionInfo_t *info) { *info = version; return OK; }

int getSuid(mcSuid_t *id) { *id = suid; return OK; }

int getRootContainerState(int32_t *state) { *state = rootState; return OK; }

static SpContainerStructure *findSp(uint32_t spid)
{
    for (int i = 0; i < spCount; i++)
        if (sps[i].spid == spid) return &sps[i].cs;
    return NULL;
}

/* a container the device lacks reads as unregistered, with no trustlets */
int getSpContainerStructure(uint32_t spid, SpContainerStructure *cs)
{
    SpContainerStructure *found = findSp(spid);
    if (found) *cs = *found; else memset(cs, 0, sizeof *cs);
    return OK;
}

/* each response carries the command's id with the response bit set, then its return code, then the
 * command's payload (what follows the id) */
int executeCmp(const CmpMessage *cmd, CmpMessage *rsp)
{
    if (cmd->length < 4) return ERROR_INTERNAL;
    uint32_t id, ret = OK;
    memcpy(&id, cmd->contentP, 4);
    rsp->length = cmd->length + 4;
    rsp->contentP = malloc(rsp->length);
    rsp->hdr = (CommonMessage){ 0, ret, 0, id | 0x80000000u };
    memcpy(rsp->contentP, &rsp->hdr.id, 4);
    memcpy(rsp->contentP + 4, &ret, 4);
    memcpy(rsp->contentP + 8, cmd->contentP + 4, cmd->length - 4);
    return OK;
}

void freeCmp(CmpMessage *rsp) { free(rsp->contentP); rsp->contentP = NULL; }

int setSeAddress(const char *address)
{
    snprintf(seAddress, sizeof seAddress, "%s", address);
    return OK;
}

/* GET <path><spid> from the Service Enabler at http://host:port<path>; the body is the trustlet */
static int fetchTrustlet(uint32_t spid, uint8_t **body, uint32_t *size)
{
    char host[256], port[16], path[256] = "/", request[600];
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *ai;
    if (sscanf(seAddress, "http://%255[^:/]:%15[0-9]%255s", host, port, path) < 2 || getaddrinfo(host, port, &hints, &ai))
        return ERROR_NETWORK;
    int s = socket(ai->ai_family, SOCK_STREAM, 0), connected = connect(s, ai->ai_addr, ai->ai_addrlen) == 0;
    freeaddrinfo(ai);
    size_t length = 0;
    ssize_t n;
    char *answer = NULL, buffer[4096];
    if (connected) {
        int len = snprintf(request, sizeof request, "GET %s%u HTTP/1.0\r\nHost: %s\r\n\r\n", path, spid, host);
        if (write(s, request, len) == len)
            while ((n = read(s, buffer, sizeof buffer)) > 0) {
                answer = realloc(answer, length + n + 1);
                memcpy(answer + length, buffer, n);
                answer[length += n] = 0;
            }
    }
    close(s);
    int status = 0;
    char *start = answer ? strstr(answer, "\r\n\r\n") : NULL;
    if (start) sscanf(answer, "HTTP/%*s %d", &status);
    int ret = status == 200 ? OK : ERROR_NETWORK;
    if (ret == OK) {
        *size = length - (start + 4 - answer);
        *body = malloc(*size + 1);
        memcpy(*body, start + 4, *size);
    }
    free(answer);
    return ret;
}

static void registerTrustlet(SpContainerStructure *cs, const tltInfo_t *tlt)
{
    TltContainerData t = { { 0 }, REGISTERED };
    memcpy(t.uuid, tlt->trustletP, tlt->trustletSize < 16 ? tlt->trustletSize : 16);
    for (int i = 0; i < cs->nbrOfTlts; i++)
        if (memcmp(cs->tlts[i].uuid, t.uuid, 16) == 0) return;
    if (cs->nbrOfTlts < MAX_TLTS) cs->tlts[cs->nbrOfTlts++] = t;
}

/* the Service Enabler's answer for spid creates the root container, the SP container and its trustlet */
int provision(uint32_t spid, provisioningCallback callback)
{
    tltInfo_t tlt = { NULL, 0 };
    callback(CONNECTING_SERVICE_ENABLER, OK, NULL);
    int ret = fetchTrustlet(spid, &tlt.trustletP, &tlt.trustletSize);
    SpContainerStructure *cs = findSp(spid);
    if (ret == OK && !cs && spCount == MAX_SPS) ret = ERROR_INTERNAL;
    if (ret == OK) {
        callback(AUTHENTICATING_SOC, OK, NULL);
        callback(CREATING_ROOT_CONTAINER, OK, NULL);
        rootState = REGISTERED;
        callback(AUTHENTICATING_ROOT, OK, NULL);
        callback(CREATING_SP_CONTAINER, OK, NULL);
        if (!cs) { sps[spCount].spid = spid; cs = &sps[spCount++].cs; }
        cs->state = REGISTERED;
        callback(INSTALL_TRUSTLET, OK, &tlt);
        registerTrustlet(cs, &tlt);
        callback(FINISHED_PROVISIONING, OK, NULL);
    } else {
        callback(ERROR_STATE, ret, NULL);
    }
    callback(THREAD_EXITING, ret, NULL);
    free(tlt.trustletP);
    return ret;
}
