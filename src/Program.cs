/*
 * Entry point for a command-line tool that needs a license and the path of an existing PFS file as
 * its first argument, then runs HotstartFileCreator on that file. The result maps to exit codes: 0
 * for success, 1 for a license failure, 2 for a missing file, 3 for no arguments and 4 when
 * Execute reports failure. The module license is released on every path before the code is
 * returned.
 */
using System;
using System.IO;

namespace HotstartFileGenerator
{
    /// <summary>
    /// These members are passed to the license request as its version numbers, major 2016 and minor
    /// 0.
    /// </summary>
    public enum Version
    {
        Minor = 00,
        Major = 2016,
    }

    class Program
    {
        static int Main(string[] args)
        {
            int exitCode = 0;
            if (CheckLicense())
            {
                // The license is checked before the arguments, so an unlicensed run returns 1 even
                // when no file is given.
                if (args.Length > 0)
                {
                    string pfsfile = args[0];
                    if (pfsfile != null && File.Exists(pfsfile))
                    {
                        HotstartFileCreator creator = new HotstartFileCreator(pfsfile);
                        bool success = creator.Execute();
                        if (!success)
                        {
                            exitCode = 4;
                        }
                    }
                    else
                    {
                        string info = "Pfs file does not exist.";
                        exitCode = 2;
                        Console.WriteLine(info);
                    }
                }
                else
                {
                    exitCode = 3;
                    string info = "Parameters error.";
                    Console.WriteLine(info);
                }
            }
            else
            {
                string info = "License error.";
                exitCode = 1;
                Console.WriteLine(info);
            }
            // This call runs even when the license request failed, releasing the module under the
            // same empty sub-module name used to request it.
            M21LicenseWrapper.ReleaseLicenseWin(M21LicenseWrapper.M21ModuleName, "");
            return exitCode;
        }

        static bool CheckLicense()
        {
            int retVal = 0;
            // The fixed 123 must match what the wrapper passes to the scramble call; the node
            // limits and timer are zero, and the node strings are empty.
            retVal = M21LicenseWrapper.RequestLicenseWin(123, M21LicenseWrapper.M21ModuleName, "",
                (long)Version.Major,
                (long)Version.Minor,
                0, 0, "", "", 0);
            return retVal == 0;
        }
    }
}
