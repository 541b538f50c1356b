/*
 * Stand-in for user32.dll's SendMessage on Linux. The program sends only WM_FONTCHANGE to
 * HWND_BROADCAST, telling the top-level windows that the font table changed; there are no
 * Win32 windows here, and the font added by AddFontResource is already known to this
 * process through fontconfig, so the broadcast has nobody else to reach. Any message
 * answers 0, as an unhandled message does.
 */
int SendMessage(int hwnd, int message, int wparam, int lparam)
{
	(void)hwnd;
	(void)message;
	(void)wparam;
	(void)lparam;
	return 0;
}
