/* Stand-in for the kernel32.dll event calls the mod uses: CreateEvent, WaitForSingleObject, CloseHandle. */
#include <errno.h>
#include <stdlib.h>
#include <time.h>
#include "event.h"

#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

void *CreateEvent(void *attributes, int manualReset, int initialState, void *name)
{
    (void)attributes; (void)name; /* named events are not shared across processes here */
    hal_event *e = calloc(1, sizeof *e);
    if (!e) return NULL;
    e->magic = HAL_EVENT_MAGIC;
    e->manual_reset = manualReset != 0;
    e->signaled = initialState != 0;
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&e->cond, &attr);
    pthread_condattr_destroy(&attr);
    pthread_mutex_init(&e->lock, NULL);
    return e;
}
unsigned WaitForSingleObject(void *h, unsigned milliseconds)
{
    hal_event *e = h;
    if (!hal_event_valid(e)) return WAIT_FAILED;
    struct timespec until;
    clock_gettime(CLOCK_MONOTONIC, &until);
    until.tv_sec += milliseconds / 1000;
    until.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&e->lock);
    int rc = 0;
    while (!e->signaled && rc != ETIMEDOUT)
        rc = milliseconds == INFINITE ? pthread_cond_wait(&e->cond, &e->lock) : pthread_cond_timedwait(&e->cond, &e->lock, &until);
    unsigned result = e->signaled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
    if (e->signaled && !e->manual_reset) e->signaled = 0;
    pthread_mutex_unlock(&e->lock);
    return result;
}

int CloseHandle(void *h)
{
    hal_event *e = h;
    if (!hal_event_valid(e)) return 0;
    e->magic = 0;
    pthread_cond_destroy(&e->cond);
    pthread_mutex_destroy(&e->lock);
    free(e);
    return 1;
}
