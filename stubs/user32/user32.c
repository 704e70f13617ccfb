/* Stand-in for Windows' user32 (the window manager and keyboard layouts), built as libuser32.so,
 * which Mono loads for DllImport("user32.dll"). It keeps a table of windows, the foreground and
 * focus windows and the active layout, answers the plug-in's calls from it, and lets stubs/Rhino
 * make windows, move the focus and see that the plug-in has polled. */
#include <stdint.h>
#include <string.h>

#define MAX_WINDOWS 16
#define WM_INPUTLANGCHANGEREQUEST 0x0050

typedef struct
{
    char class_name[256];
    intptr_t parent;
    uint32_t process_id;
} Window;

/* Handle n is windows[n]; handle 0 is no window. */
static Window windows[MAX_WINDOWS + 1];
static intptr_t window_count, foreground, focus, active_layout;
static long polls;

static Window *find(intptr_t hwnd)
{
    return hwnd > 0 && hwnd <= window_count ? &windows[hwnd] : NULL;
}

intptr_t GetForegroundWindow(void)
{
    __atomic_add_fetch(&polls, 1, __ATOMIC_SEQ_CST);
    return foreground;
}

intptr_t GetFocus(void)
{
    return focus;
}

int GetClassName(intptr_t hwnd, char *class_name, int max_count)
{
    Window *window = find(hwnd);
    if (window == NULL || max_count <= 0) return 0;
    strncpy(class_name, window->class_name, max_count - 1);
    class_name[max_count - 1] = '\0';
    return (int)strlen(class_name);
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *process_id)
{
    Window *window = find(hwnd);
    if (window == NULL) return 0;
    if (process_id != NULL) *process_id = window->process_id;
    return 1;
}

intptr_t GetParent(intptr_t hwnd)
{
    Window *window = find(hwnd);
    return window == NULL ? 0 : window->parent;
}

intptr_t ActivateKeyboardLayout(intptr_t hkl, uint32_t flags)
{
    intptr_t previous = active_layout;
    active_layout = hkl;
    return previous;
}

intptr_t SendMessage(intptr_t hwnd, int message, intptr_t wparam, intptr_t lparam)
{
    if (find(hwnd) != NULL && message == WM_INPUTLANGCHANGEREQUEST) active_layout = lparam;
    return 0;
}

/* For stubs/Rhino: makes a window and returns its handle, or 0 when the table is full. */
intptr_t MakeWindow(const char *class_name, intptr_t parent, uint32_t process_id)
{
    if (window_count == MAX_WINDOWS) return 0;
    Window *window = &windows[++window_count];
    strncpy(window->class_name, class_name, sizeof window->class_name - 1);
    window->parent = parent;
    window->process_id = process_id;
    return window_count;
}

/* For stubs/Rhino: gives hwnd the focus and brings its top-level window to the front;
 * 0 leaves no foreground window. */
void MoveFocus(intptr_t hwnd)
{
    focus = hwnd;
    while (find(hwnd) != NULL && windows[hwnd].parent != 0) hwnd = windows[hwnd].parent;
    foreground = hwnd;
}

/* For stubs/Rhino: how many times the foreground window has been asked for. */
long PollCount(void)
{
    return __atomic_load_n(&polls, __ATOMIC_SEQ_CST);
}
