/* Stand-in for Windows' kernel32.dll, so the launcher runs on Linux. It exports only AllocConsole, the one
   function the launcher calls. On Linux the terminal that started the launcher already is its console, so
   there is nothing to open and it reports success. */
int AllocConsole(void)
{
    return 1;
}
