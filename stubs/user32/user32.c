/* Stand-in for user32, the Windows window manager, which Linux lacks. It knows no windows:
 * queries answer "none" and commands do nothing and answer failure or 0. Built by gcc into
 * libuser32.so, where Mono finds it for DllImport("user32.dll"); one function a line, exactly
 * the exports that NativeMethods declares. */
#include <stdint.h>

int EnumWindows(void *callback, intptr_t lParam) { return 1; }
int GetWindowRect(void *hwnd, void *rect) { return 0; }
int IsWindowVisible(void *hwnd) { return 0; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processId) { if (processId) *processId = 0; return 0; }
int GetWindowTextLengthW(void *hwnd) { return 0; }
int GetWindowTextW(void *hwnd, uint16_t *text, int maxCount) { if (text && maxCount > 0) text[0] = 0; return 0; }
int SetWindowTextW(void *hwnd, const uint16_t *text) { return 0; }
int32_t GetWindowLongW(void *hwnd, int index) { return 0; }
int32_t SetWindowLongW(void *hwnd, int index, int32_t value) { return 0; }
int SetWindowPos(void *hwnd, void *insertAfter, int x, int y, int width, int height, uint32_t flags) { return 0; }
int ShowWindow(void *hwnd, int command) { return 0; }
int SetForegroundWindow(void *hwnd) { return 0; }
void *GetForegroundWindow(void) { return 0; }
void *SetParent(void *child, void *newParent) { return 0; }
int ReleaseCapture(void) { return 0; }
intptr_t SendMessageW(void *hwnd, uint32_t message, uintptr_t wParam, intptr_t lParam) { return 0; }
void *SetWindowsHookExW(int hookId, void *callback, void *module, uint32_t threadId) { return 0; }
int UnhookWindowsHookEx(void *hook) { return 0; }
intptr_t CallNextHookEx(void *hook, int nCode, uintptr_t wParam, intptr_t lParam) { return 0; }
