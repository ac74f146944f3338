/*
 * Stand-in for Windows' user32, for running the agent where Windows is not. It answers the calls
 * that NativeWin32 declares as a desktop with no windows would: nothing is found, the
 * enumerations call back for nothing, and the messages and window moves do nothing.
 */
#include <stdint.h>
#include <string.h>

typedef int (*WNDENUMPROC)(void *hWnd, void *lParam);

void *FindWindowEx(void *hWndParent, void *hWndChildAfter, const char *sClassName, const char *sWindowTitle) { return 0; }
intptr_t SendMessage(void *hWnd, int iMsg, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t SendMessageTimeout(void *hWnd, int iMsg, intptr_t wParam, intptr_t lParam, int iFlags, int iTimeout, uintptr_t *lResult)
{
	*lResult = 0;
	return 0;
}
int RegisterWindowMessage(const char *sMessage) { return 0; }

/* The text of no window: an empty string, whatever width the caller reads it in. */
static int EmptyText(char *sBuffer, int iMaxCount)
{
	if (iMaxCount > 0)
	{
		memset(sBuffer, 0, 4);
	}
	return 0;
}
int GetWindowText(void *hWnd, char *sBuffer, int iMaxCount) { return EmptyText(sBuffer, iMaxCount); }
int GetClassName(void *hWnd, char *sBuffer, int iMaxCount) { return EmptyText(sBuffer, iMaxCount); }

void *GetParent(void *hWnd) { return 0; }
int EnumChildWindows(void *hWndParent, WNDENUMPROC lpEnumFunc, void *lParam) { return 0; }
int EnumThreadWindows(int iThreadId, WNDENUMPROC lpfn, void *lParam) { return 0; }
int IsWindow(void *hWnd) { return 0; }
void *GetForegroundWindow(void) { return 0; }
int GetWindowThreadProcessId(void *hWnd, int iProcessId) { return 0; }
int AttachThreadInput(int iAttach, int iAttachTo, int bAttach) { return 0; }
int ShowWindow(void *hWnd, int iCmdShow) { return 0; }
int BringWindowToTop(void *hWnd) { return 0; }
int SetForegroundWindow(void *hWnd) { return 0; }
void *SetActiveWindow(void *hWnd) { return 0; }
