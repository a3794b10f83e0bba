/*
 * Stand-in for the Windows desktop library user32.dll, for running the assistant on Mono here.
 * It is not Windows: it holds only the functions the program calls and answers as a desktop that
 * has no game window (no windows listed, nothing in the foreground, no raw input), while hotkey,
 * raw-input and foreground-hook registrations are accepted. Mono loads it as libuser32.so from
 * LD_LIBRARY_PATH. Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
 */
#include <stdint.h>
#include <stddef.h>

typedef int BOOL;
typedef intptr_t HANDLE;
typedef BOOL (*EnumProc)(HANDLE window, intptr_t argument);

uint32_t GetWindowThreadProcessId(HANDLE window, uint32_t *processId) { if (processId) *processId = 0; return 0; }
int GetWindowTextW(HANDLE window, uint16_t *title, int capacity) { if (title && capacity > 0) title[0] = 0; return 0; }
int GetWindowText(HANDLE window, uint16_t *title, int capacity) { return GetWindowTextW(window, title, capacity); }
BOOL EnumWindows(EnumProc callback, intptr_t argument) { return 1; }
BOOL IsWindowVisible(HANDLE window) { return 0; }
BOOL IsIconic(HANDLE window) { return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
/* Reports the unaware context (-1) as the previous one, so a caller can restore it. */
HANDLE SetThreadDpiAwarenessContext(HANDLE context) { return -1; }
BOOL GetClientRect(HANDLE window, int32_t *rect) { return 0; }
BOOL GetWindowRect(HANDLE window, int32_t *rect) { return 0; }
BOOL ClientToScreen(HANDLE window, int32_t *point) { return 0; }
HANDLE MonitorFromWindow(HANDLE window, uint32_t flags) { return 0; }
BOOL GetMonitorInfoW(HANDLE monitor, void *info) { return 0; }
BOOL GetMonitorInfo(HANDLE monitor, void *info) { return 0; }
HANDLE GetWindow(HANDLE window, uint32_t command) { return 0; }
/* No native edit control exists behind Mono's controls: the message is not handled. */
HANDLE SendMessageW(HANDLE window, int message, HANDLE wParam, void *lParam) { return 0; }
BOOL RegisterRawInputDevices(void *devices, uint32_t count, uint32_t size) { return 1; }
uint32_t GetRawInputData(HANDLE input, uint32_t command, void *data, uint32_t *size, uint32_t header) { return (uint32_t)-1; }
int16_t GetAsyncKeyState(int key) { return 0; }
BOOL RegisterHotKey(HANDLE window, int id, uint32_t modifiers, uint32_t key) { return 1; }
BOOL UnregisterHotKey(HANDLE window, int id) { return 1; }
static int hooks;
HANDLE SetWinEventHook(uint32_t first, uint32_t last, HANDLE module, void *callback, uint32_t pid, uint32_t thread, uint32_t flags) { return ++hooks; }
BOOL UnhookWinEvent(HANDLE hook) { return 1; }
