/*
 * Stand-in for wininet.dll, for running the program under Mono on Linux (mapped by
 * MiveNix.Core.dll.config). Only InternetSetOption, which Platform/SystemProxy.cs calls after it
 * writes the proxy into the registry (INTERNET_OPTION_SETTINGS_CHANGED, INTERNET_OPTION_REFRESH)
 * so that running programs reread it. There is no WinINet cache here to refresh, and Linux
 * programs do not read the proxy from Mono's registry, so it does nothing and reports success.
 */

int InternetSetOption(void *hInternet, int option, void *buffer, int length)
{
    (void)hInternet; (void)option; (void)buffer; (void)length;
    return 1;
}
