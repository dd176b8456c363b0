/* Stand-in for the scanner's SDK (Dll_Camera.dll): the scanner is a device this machine lacks.
 * The scanner is the text file named by the environment variable ISP_SCANNER_FILE: it is there
 * while the file exists, and each line appended to it after ISPOpenDevice is one scanned code.
 * As the SDK posts to its window, this posts a device message of its own to the window given to
 * ISPOpenDevice: an X ClientMessage that Mono's Windows Forms hands to the window's WndProc.
 * Built as a Linux shared library named Dll_Camera.dll beside the program and the tests. */
#include <X11/Xlib.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define DEVICE_MESSAGE 0x0401 /* WM_USER + 1 */

typedef int (*HandleChar)(const uint16_t *code);

typedef struct Code {
    uint16_t *text;
    struct Code *next;
} Code;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t watcher;
static volatile int watching;
static Window window;
static Code *first, *last;

static const char *scanner_file(void)
{
    return getenv("ISP_SCANNER_FILE");
}

unsigned char IsISPDevice(void)
{
    const char *file = scanner_file();
    return file != NULL && access(file, F_OK) == 0 ? 1 : 0;
}

static uint16_t *to_utf16(char *line)
{
    size_t in_left = strlen(line), out_left = in_left * 2 + 2;
    uint16_t *text = calloc(in_left + 1, 2);
    char *in = line, *out = (char *)text;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    return text;
}

static void queue_code(Display *display, Atom post, char *line)
{
    Code *code = calloc(1, sizeof *code);
    code->text = to_utf16(line);
    pthread_mutex_lock(&lock);
    if (last)
        last->next = code;
    else
        first = code;
    last = code;
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = post;
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)window;
    event.xclient.data.l[1] = DEVICE_MESSAGE;
    pthread_mutex_unlock(&lock);
    XSendEvent(display, event.xclient.window, False, NoEventMask, &event);
    XFlush(display);
}

static void *watch(void *start)
{
    Display *display = XOpenDisplay(NULL);
    Atom post = display ? XInternAtom(display, "_SWF_PostMessageAtom", False) : None;
    off_t offset = (off_t)(intptr_t)start;
    char line[4096];
    size_t used = 0;
    while (watching) {
        FILE *file = fopen(scanner_file(), "rb");
        if (file != NULL && fseeko(file, offset, SEEK_SET) == 0) {
            int c;
            while ((c = fgetc(file)) != EOF) {
                offset++;
                if (c == '\n') {
                    line[used] = 0;
                    if (used > 0 && line[used - 1] == '\r')
                        line[used - 1] = 0;
                    if (display)
                        queue_code(display, post, line);
                    used = 0;
                } else if (used < sizeof line - 1) {
                    line[used++] = (char)c;
                }
            }
        }
        if (file != NULL)
            fclose(file);
        usleep(100000);
    }
    if (display)
        XCloseDisplay(display);
    return NULL;
}

int ISPOpenDevice(void *hwnd)
{
    if (!IsISPDevice())
        return 0;
    pthread_mutex_lock(&lock);
    window = (Window)(uintptr_t)hwnd;
    if (!watching) {
        struct stat info;
        off_t start = stat(scanner_file(), &info) == 0 ? info.st_size : 0;
        watching = 1;
        pthread_create(&watcher, NULL, watch, (void *)(intptr_t)start);
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

int ISPHandleMessage(int msg, void *wParam, void *lParam, HandleChar callback)
{
    (void)wParam;
    (void)lParam;
    if (msg != DEVICE_MESSAGE)
        return 0;
    pthread_mutex_lock(&lock);
    Code *code = first;
    if (code) {
        first = code->next;
        if (first == NULL)
            last = NULL;
    }
    pthread_mutex_unlock(&lock);
    if (code == NULL)
        return 0;
    callback(code->text);
    free(code->text);
    free(code);
    return 1;
}

void ISPClose(void)
{
    pthread_mutex_lock(&lock);
    int was_watching = watching;
    watching = 0;
    window = 0;
    while (first) {
        Code *next = first->next;
        free(first->text);
        free(first);
        first = next;
    }
    last = NULL;
    pthread_mutex_unlock(&lock);
    if (was_watching)
        pthread_join(watcher, NULL);
}
