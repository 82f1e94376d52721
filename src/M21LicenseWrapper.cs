/*
 * Binds native license-manager entry points and exposes internal wrappers that request and release
 * a module license. RequestLicenseWin narrows its long version and node arguments to int before
 * the native call. It then subtracts, from the raw result, the value the second library returns
 * for the same random number. Callers test that adjusted value rather than the raw return code.
 */
using System.Runtime.InteropServices;


namespace HotstartFileGenerator
{
    internal static class M21LicenseWrapper
    {
        public const string M21ModuleName = "m21pp";
        const string LicPath = "LicManCliWrapper2004.dll";
        const string LicErrCodePath = "ams2004.dll";
        [DllImport(LicErrCodePath, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall,
            EntryPoint = "Lic_ErrorCode")]
        static extern int _mzIntScramble(int x);

        [DllImport(LicPath, EntryPoint = "RequestLicenseWin")]
        static extern int _RequestLicenseWin(int rndNum, string moduleName, string subModuleName, int versionMajor, int versionMinor, int maxNode1, int maxNode2, string maxNode3, string maxNode4, int startTimer);

        [DllImport(LicPath, EntryPoint = "ReleaseAllLicensesWin")]
        static extern void _ReleaseAllLicensesWin();

        /// <summary>
        /// This binding reuses the managed name of the parameterless release, so the two-string
        /// overload reaches the single-module native entry while the other releases every license.
        /// </summary>
        [DllImport(LicPath, EntryPoint = "ReleaseLicenseWin")]
        static extern void _ReleaseAllLicensesWin(string moduleName, string subModuleName);

        internal static void ReleaseAllLicensesWin()
        {
            _ReleaseAllLicensesWin();
        }

        internal static void ReleaseLicenseWin(string moduleName, string subModuleName)
        {
            _ReleaseAllLicensesWin(moduleName, subModuleName);
        }

        internal static int RequestLicenseWin(int rndNum, string moduleName, string subModuleName, long versionMajor, long versionMinor, long maxNode1, long maxNode2, string maxNode3, string maxNode4, int startTimer)
        {
            // Under C#'s default unchecked context these casts wrap values outside the int range
            // instead of throwing.
            int licMaj = (int)versionMajor;
            int licmin = (int)versionMinor;
            int retVal;
            retVal = _RequestLicenseWin(rndNum, moduleName, subModuleName, licMaj, licmin, (int)maxNode1, (int)maxNode2, maxNode3, maxNode4, startTimer);
            // With the 123 that Program passes, the result is the native return minus the value
            // returned for 123, and Program treats only zero as a granted license.
            retVal -= _mzIntScramble(rndNum);
            return retVal;
        }
    }
}
