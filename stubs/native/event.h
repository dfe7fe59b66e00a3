/* Stand-in for the Win32 event object shared by kernel32.dll (CreateEvent, Wait, CloseHandle) and winmm.dll (signals it). */
#ifndef HAL_EVENT_H
#define HAL_EVENT_H
#include <pthread.h>
#include <stdint.h>

#define HAL_EVENT_MAGIC 0x45564e54u /* "EVNT" */

typedef struct hal_event {
    uint32_t magic;
    int manual_reset, signaled;
    pthread_mutex_t lock;
    pthread_cond_t cond;
} hal_event;

static inline int hal_event_valid(void *h) { return h && ((hal_event *)h)->magic == HAL_EVENT_MAGIC; }

/* SetEvent: wakes every waiter of a manual-reset event, one waiter of an auto-reset event. */
static inline int hal_event_set(void *h)
{
    hal_event *e = (hal_event *)h;
    if (!hal_event_valid(e)) return 0;
    pthread_mutex_lock(&e->lock);
    e->signaled = 1;
    if (e->manual_reset) pthread_cond_broadcast(&e->cond); else pthread_cond_signal(&e->cond);
    pthread_mutex_unlock(&e->lock);
    return 1;
}
#endif
