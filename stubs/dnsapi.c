/*
 * Stand-in for Windows' dnsapi.dll, so that QuickCast's NativeDns runs under Mono on Linux.
 * Built with gcc as libdnsapi.so; Mono loads it for [DllImport("dnsapi.dll")] when its folder is
 * on LD_LIBRARY_PATH. It exports DnsQuery_W and DnsRecordListFree with the DNS_RECORD layout that
 * NativeDns reads, and asks glibc's resolver. DNSAPI_SERVER=host:port picks the name server;
 * without it, the one in /etc/resolv.conf answers.
 */
#include <arpa/inet.h>
#include <arpa/nameser.h>
#include <netdb.h>
#include <netinet/in.h>
#include <resolv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define NAME_ERROR 9003
#define SERVER_FAILURE 9002
#define NO_RECORDS 9501
#define TIMEOUT 1460

/* Windows' DNS_RECORDW: a header of pointer-sized fields, then the data union. */
typedef struct record {
    struct record *next;
    uint16_t *name;
    uint16_t type;
    uint16_t length;
    uint32_t flags;
    uint32_t ttl;
    uint32_t reserved;
    union {
        uint32_t a;
        uint16_t *ptr;
        struct { uint16_t *target; uint16_t priority, weight, port, pad; } srv;
    } data;
} record;

static uint16_t *widen(const char *text)
{
    size_t n = strlen(text), i;
    uint16_t *wide = malloc((n + 1) * sizeof *wide);
    for (i = 0; i <= n; i++) wide[i] = (unsigned char)text[i];
    return wide;
}

static char *narrow(const uint16_t *wide)
{
    size_t n = 0, i;
    char *text;
    while (wide[n]) n++;
    text = malloc(n + 1);
    for (i = 0; i <= n; i++) text[i] = wide[i] < 0x80 ? (char)wide[i] : '?';
    return text;
}

static void use_server(res_state state, const char *setting)
{
    char host[64];
    const char *colon = strrchr(setting, ':');
    size_t n = colon ? (size_t)(colon - setting) : strlen(setting);
    if (n >= sizeof host) return;
    memcpy(host, setting, n);
    host[n] = '\0';
    memset(&state->nsaddr_list[0], 0, sizeof state->nsaddr_list[0]);
    state->nsaddr_list[0].sin_family = AF_INET;
    state->nsaddr_list[0].sin_port = htons(colon ? atoi(colon + 1) : NS_DEFAULTPORT);
    inet_pton(AF_INET, host, &state->nsaddr_list[0].sin_addr);
    state->nscount = 1;
}

/* Copies the answers of the asked type into a DNS_RECORD list. */
static record *parse(const unsigned char *answer, int length, uint16_t type)
{
    record *head = NULL, **tail = &head, *r;
    char name[NS_MAXDNAME];
    ns_msg msg;
    ns_rr rr;
    int i;

    if (ns_initparse(answer, length, &msg) < 0) return NULL;
    for (i = 0; i < ns_msg_count(msg, ns_s_an); i++) {
        if (ns_parserr(&msg, ns_s_an, i, &rr) < 0 || ns_rr_type(rr) != type) continue;
        r = calloc(1, sizeof *r);
        r->name = widen(ns_rr_name(rr));
        r->type = type;
        r->ttl = ns_rr_ttl(rr);
        if (type == ns_t_a) {
            memcpy(&r->data.a, ns_rr_rdata(rr), 4);
            r->length = 4;
        } else if (type == ns_t_ptr) {
            dn_expand(ns_msg_base(msg), ns_msg_end(msg), ns_rr_rdata(rr), name, sizeof name);
            r->data.ptr = widen(name);
            r->length = sizeof r->data.ptr;
        } else if (type == ns_t_srv) {
            r->data.srv.priority = ns_get16(ns_rr_rdata(rr));
            r->data.srv.weight = ns_get16(ns_rr_rdata(rr) + 2);
            r->data.srv.port = ns_get16(ns_rr_rdata(rr) + 4);
            dn_expand(ns_msg_base(msg), ns_msg_end(msg), ns_rr_rdata(rr) + 6, name, sizeof name);
            r->data.srv.target = widen(name);
            r->length = sizeof r->data.srv;
        }
        *tail = r;
        tail = &r->next;
    }
    return head;
}

int DnsQuery_W(const uint16_t *name, uint16_t type, uint32_t options, void *extra, record **results, void *reserved)
{
    struct __res_state state;
    unsigned char answer[NS_PACKETSZ * 16];
    const char *server = getenv("DNSAPI_SERVER");
    char *query = narrow(name);
    int length, error;

    (void)options; (void)extra; (void)reserved;
    *results = NULL;
    memset(&state, 0, sizeof state);
    if (res_ninit(&state) < 0) { free(query); return SERVER_FAILURE; }
    if (server) use_server(&state, server);
    length = res_nquery(&state, query, ns_c_in, type, answer, sizeof answer);
    error = state.res_h_errno;
    res_nclose(&state);
    free(query);

    if (length < 0)
        return error == HOST_NOT_FOUND ? NAME_ERROR : error == NO_DATA ? NO_RECORDS
             : error == TRY_AGAIN ? TIMEOUT : SERVER_FAILURE;
    *results = parse(answer, length, type);
    return *results ? 0 : NO_RECORDS;
}

void DnsRecordListFree(record *list, int free_type)
{
    record *next;
    (void)free_type;
    for (; list; list = next) {
        next = list->next;
        free(list->name);
        if (list->type == ns_t_ptr) free(list->data.ptr);
        if (list->type == ns_t_srv) free(list->data.srv.target);
        free(list);
    }
}
