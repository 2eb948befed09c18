/* Stand-in for user32.dll's GetAsyncKeyState, which the viewer's input2.VirtualKeyCodeChecker P/Invokes to read
 * the Windows virtual keys (browser back/forward) that Unity's Input does not report. This machine has no Windows
 * key state: every key answers "not held down, not pressed since the last call" (0). */
short GetAsyncKeyState(unsigned char keyCode) { (void)keyCode; return 0; }
