/* Stand-in for the two Win32 calls that aown.exe makes and Mono lacks off Windows. The window needs no
 * DPI change and Mono's console output already reaches the terminal, so each does nothing and succeeds. */
int SetProcessDPIAware(void) { return 1; }
int AttachConsole(unsigned int process) { (void)process; return 1; }
