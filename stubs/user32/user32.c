/* Stand-in for Windows' user32.dll with only the calls that the project's copy-data messaging
 * makes: SetWindowLongA (window procedure), CallWindowProc, SendMessage and
 * ChangeWindowMessageFilter. Built as a Linux shared library named user32.dll, which Mono loads
 * for [DllImport("user32.dll")]. A window here is only a handle with a recorded procedure; a
 * copy-data message to a window with none (another program's) is written to standard output. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>

#define GWL_WNDPROC (-4)
#define WM_COPYDATA 74
#define MAX_SLOTS 1024
#define MAX_WINDOWS 256

typedef int (*WNDPROC)(void *hwnd, int msg, int wParam, intptr_t lParam);

typedef struct {
    void *dwData;
    int cbData;
    char *lpData;
} COPYDATASTRUCT;

/* Slot n (from 1) is the number handed out for a previous procedure; NULL stands for a window's
 * first procedure, which belongs to no one in this process. */
static WNDPROC slots[MAX_SLOTS + 1];
static int slot_count;
static struct {
    void *hwnd;
    WNDPROC proc;
} windows[MAX_WINDOWS];
static int window_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static WNDPROC find_proc(void *hwnd)
{
    WNDPROC proc = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < window_count; i++)
        if (windows[i].hwnd == hwnd)
            proc = windows[i].proc;
    pthread_mutex_unlock(&lock);
    return proc;
}

static WNDPROC slot_proc(int slot)
{
    return slot >= 1 && slot <= slot_count ? slots[slot] : NULL;
}

int32_t SetWindowLongA(void *hwnd, int index, intptr_t newLong)
{
    if (index != GWL_WNDPROC)
        return 0;
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < window_count && windows[i].hwnd != hwnd)
        i++;
    if (i == window_count && window_count < MAX_WINDOWS) {
        windows[window_count].hwnd = hwnd;
        windows[window_count++].proc = NULL;
    }
    int32_t previous = 0;
    if (i < window_count && slot_count < MAX_SLOTS) {
        /* A number handed out before puts that procedure back; anything else is a procedure. */
        int32_t number = (int32_t)newLong;
        WNDPROC proc = number >= 1 && number <= slot_count ? slots[number] : (WNDPROC)newLong;
        slots[++slot_count] = windows[i].proc;
        previous = slot_count;
        windows[i].proc = proc;
    }
    pthread_mutex_unlock(&lock);
    return previous;
}

int CallWindowProc(int previous, void *hwnd, int msg, int wParam, intptr_t lParam)
{
    pthread_mutex_lock(&lock);
    WNDPROC proc = slot_proc(previous);
    pthread_mutex_unlock(&lock);
    return proc ? proc(hwnd, msg, wParam, lParam) : 0;
}

intptr_t SendMessage(void *hwnd, int msg, int wParam, void *lParam)
{
    WNDPROC proc = find_proc(hwnd);
    if (proc == NULL) {
        if (msg != WM_COPYDATA)
            return 0;
        const COPYDATASTRUCT *data = lParam;
        printf("WM_COPYDATA %ld %d %s\n", (long)(intptr_t)hwnd, wParam, data->lpData ? data->lpData : "");
        fflush(stdout);
        return 1;
    }
    return proc(hwnd, msg, wParam, (intptr_t)lParam);
}

int ChangeWindowMessageFilter(unsigned int msg, int flags)
{
    (void)msg;
    (void)flags;
    return 1;
}
