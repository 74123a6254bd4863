/* Stand-in for user32.dll under Mono: SetProcessDPIAware, the one call Program.Main makes.
   X11 has no per-process DPI switch, so it does nothing and reports success. */
int SetProcessDPIAware(void) { return 1; }
