/* Stand-in for the native licence client (LicManCliWrapper2004.dll and ams2004.dll, both built from
   this file). No licence server can be had here, so every request is refused. */

/* Added to the offset of a request's result; any value but 0 refuses the licence. */
#define LICENSE_REFUSED 1

/* The offset that a request's result carries, derived from the caller's rndNum. */
int Lic_ErrorCode(int rndNum)
{
    return (int)((unsigned)rndNum * 31u + 7u);
}

int RequestLicenseWin(int rndNum, const char *moduleName, const char *subModuleName, int versionMajor,
    int versionMinor, int maxNode1, int maxNode2, const char *maxNode3, const char *maxNode4, int startTimer)
{
    return Lic_ErrorCode(rndNum) + LICENSE_REFUSED;
}

void ReleaseAllLicensesWin(void)
{
}

void ReleaseLicenseWin(const char *moduleName, const char *subModuleName)
{
}
