/* Stand-in for Windows DNS-SD (dnsapi.dll): no multicast DNS is sent. Register and deregister
 * print the service instance to stderr, answer "pending" and report success to the completion
 * callback from another thread, as the real service does when it has announced the instance. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DNS_REQUEST_PENDING 9506u

typedef uint16_t wchar16;
typedef void (*completion_t)(uint32_t status, void *context, void *instance);

typedef struct {
    char *instance_name, *host_name;
    uint32_t ip4;
    uint16_t port;
} service_instance;

typedef struct {
    uint32_t version, interface_index;
    service_instance *instance;
    completion_t completion;
    void *context, *credentials;
    int32_t unicast_enabled;
} register_request;

typedef struct {
    completion_t completion;
    void *context;
    service_instance *instance;
} pending_call;

/* UTF-16 to UTF-8, code units outside the Basic Multilingual Plane kept as they are. */
static char *utf8(const wchar16 *text) {
    size_t length = 0, out = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1);
    for (size_t index = 0; index < length; index++) {
        unsigned unit = text[index];
        if (unit < 0x80) {
            result[out++] = (char)unit;
        } else if (unit < 0x800) {
            result[out++] = (char)(0xC0 | unit >> 6);
            result[out++] = (char)(0x80 | (unit & 0x3F));
        } else {
            result[out++] = (char)(0xE0 | unit >> 12);
            result[out++] = (char)(0x80 | (unit >> 6 & 0x3F));
            result[out++] = (char)(0x80 | (unit & 0x3F));
        }
    }
    result[out] = 0;
    return result;
}

service_instance *DnsServiceConstructInstance(const wchar16 *service, const wchar16 *host,
    const uint32_t *ip4, const void *ip6, uint16_t port, uint16_t priority, uint16_t weight,
    uint32_t properties, const wchar16 **keys, const wchar16 **values) {
    (void)ip6; (void)priority; (void)weight; (void)properties; (void)keys; (void)values;
    service_instance *instance = calloc(1, sizeof *instance);
    instance->instance_name = utf8(service);
    instance->host_name = utf8(host);
    instance->ip4 = ip4 ? *ip4 : 0;
    instance->port = port;
    return instance;
}

void DnsServiceFreeInstance(service_instance *instance) {
    if (!instance) return;
    free(instance->instance_name);
    free(instance->host_name);
    free(instance);
}

static void *complete(void *argument) {
    pending_call *call = argument;
    call->completion(0, call->context, call->instance);
    free(call);
    return NULL;
}

/* The request may move once the call returns, so the thread gets its own copy of the fields. */
static uint32_t start(const char *action, const register_request *request) {
    const service_instance *instance = request->instance;
    const uint8_t *address = (const uint8_t *)&instance->ip4;
    fprintf(stderr, "dnsapi stand-in: %s %s host %s address %u.%u.%u.%u port %u interface %u\n",
            action, instance->instance_name, instance->host_name, address[0], address[1],
            address[2], address[3], instance->port, request->interface_index);
    pending_call *call = malloc(sizeof *call);
    call->completion = request->completion;
    call->context = request->context;
    call->instance = request->instance;
    pthread_t thread;
    if (pthread_create(&thread, NULL, complete, call) != 0) {
        free(call);
        return 1;
    }
    pthread_detach(thread);
    return DNS_REQUEST_PENDING;
}

uint32_t DnsServiceRegister(const register_request *request, void *cancel) {
    (void)cancel;
    return start("register", request);
}

uint32_t DnsServiceDeRegister(const register_request *request, void *cancel) {
    (void)cancel;
    return start("deregister", request);
}
