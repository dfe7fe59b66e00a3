/* Stand-in for ole32.dll's CoInitializeEx: records each thread's COM apartment and answers as COM does. */
#include <stdint.h>

#define S_OK 0
#define S_FALSE 1
#define RPC_E_CHANGED_MODE ((int32_t)0x80010106u)
#define COINIT_APARTMENTTHREADED 0x2u

static __thread int apartment; /* 0: not initialized, 1: multithreaded, 2: apartment-threaded */

int32_t CoInitializeEx(void *reserved, uint32_t coInit)
{
    (void)reserved;
    int wanted = (coInit & COINIT_APARTMENTTHREADED) ? 2 : 1;
    if (apartment == 0) { apartment = wanted; return S_OK; }
    return apartment == wanted ? S_FALSE : RPC_E_CHANGED_MODE;
}
