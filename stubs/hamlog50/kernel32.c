/* Stand-in for Windows' kernel32 SetDllDirectory, so that HamlogDllWriter runs on Linux. Built as kernel32.dll. */
int SetDllDirectory(const void *path)
{
    (void)path;
    return 1;
}
