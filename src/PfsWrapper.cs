/*
 * Wraps the native PFS library so callers can build and read PFS documents through native handles
 * for sections, keywords, parameters and CLOBs. Writers emit a keyword with pfsAddKeyword and then
 * append its values on the same handle, so the order of calls sets the layout. Readers find a
 * keyword by name and occurrence number, pick a parameter by index, and convert it according to
 * the requested .NET type. When a keyword or parameter handle is zero, they return a
 * caller-supplied default.
 */
using System;
using DHI.PFS;

namespace HotstartFileGenerator
{
    internal static class PFSWrapper
    {
        /// <summary>
        /// DateTime values are written as text in this format and read back with DateTime.Parse, so
        /// a written value such as 2000 01 02 03:04:05 must be parseable under the current culture.
        /// </summary>
        private const string DateTimeFormat = "yyyy MM dd HH:mm:ss";
        //Sections
        public static void PfsAddSection(IntPtr pfsSect, string sectName)
        {
            PFSDllWrapper.pfsAddSection(pfsSect, sectName);

        }
        public static void PfsEndSection(IntPtr pfsSect)
        {
            PFSDllWrapper.pfsEndSection(pfsSect);
        }

        public static IntPtr PfsGetSection(IntPtr pfsSect, string sectName, int sectNo)
        {
            return PFSDllWrapper.pfsSectionByNameNum(pfsSect, sectName, sectNo);
        }

        //Params
        public static IntPtr PfsGetParam(IntPtr pfsSect, string keyword, int keywordNo, int paramNo)
        {
            // A missing keyword yields a zero handle here, and that zero makes PfsReadFilename and
            // PfsReadParam return their default instead of calling into the library.
            IntPtr pfsKeyword = PFSDllWrapper.pfsKeywordByNameNum(pfsSect, keyword, keywordNo);
            if (pfsKeyword == IntPtr.Zero)
                return IntPtr.Zero;

            return PFSDllWrapper.pfsParamByNum(pfsKeyword, paramNo);
        }

        public static string PfsReadFilename(IntPtr pfsSect, string keyword, int keywordNo, int paramNo, string defVal)
        {
            IntPtr pfsParam = PfsGetParam(pfsSect, keyword, keywordNo, paramNo);
            if (pfsParam != IntPtr.Zero)
                return PFSDllWrapper.pfsGetFilename(pfsParam);

            return defVal;
        }

        public static T PfsReadParam<T>(IntPtr pfsParam, T defVal)
        {
            if (pfsParam == IntPtr.Zero)
                return defVal;

            object value = null;
            Type type = typeof(T);
            // The requested type picks the native getter. Enums and uint are read as int; uint
            // keeps the bit pattern, so -1 becomes 4294967295. DateTime and Guid are parsed from
            // the stored string, and any other type throws.
            if (type == typeof(bool))
                value = PFSDllWrapper.pfsGetBool(pfsParam);
            else if (type == typeof(int) || type.IsEnum)
                value = PFSDllWrapper.pfsGetInt(pfsParam);
            else if (type == typeof(uint))
                value = unchecked((uint)PFSDllWrapper.pfsGetInt(pfsParam));
            else if (type == typeof(float))
                value = PFSDllWrapper.pfsGetFloat(pfsParam);
            else if (type == typeof(double))
                value = PFSDllWrapper.pfsGetDouble(pfsParam);
            else if (type == typeof(string))
                value = PFSDllWrapper.pfsGetString(pfsParam);
            else if (type == typeof(DateTime))
                value = DateTime.Parse(PFSDllWrapper.pfsGetString(pfsParam));
            else if (type == typeof(Guid))
                value = new Guid(PFSDllWrapper.pfsGetString(pfsParam));
            else
                throw new Exception("Unsupported pfs param type");

            // The boxed int from the enum branch unboxes to an enum whose underlying type is int.
            // An enum with another underlying type throws InvalidCastException here.
            return (T)value;
        }

        public static T PfsReadParam<T>(IntPtr pfsSect, string keyword, int keywordNo, int paramNo, T defVal)
        {
            IntPtr pfsParam = PfsGetParam(pfsSect, keyword, keywordNo, paramNo);
            return PfsReadParam<T>(pfsParam, defVal);
        }

        public static void PfsWriteFilename(IntPtr pfsRoot, string filename)
        {
            PFSDllWrapper.pfsAddFilename(pfsRoot, filename);
        }

        public static void PfsWriteFilename(IntPtr pfsRoot, string keyword, string filename)
        {
            PFSDllWrapper.pfsAddKeyword(pfsRoot, keyword);
            PFSDllWrapper.pfsAddFilename(pfsRoot, filename);
        }

        /// <summary>
        /// Each value picks its native writer by runtime type. A uint is written as int with the
        /// same bits, so 4294967295 is stored as -1. Enums are written as int and Guid as text. The
        /// enum branch comes after the concrete type checks, and unboxing to int throws for enums
        /// not based on int.
        /// </summary>
        public static void PfsWriteParams(IntPtr pfsRoot, params object[] paramList)
        {
            if (paramList == null)
                return;

            foreach (var param in paramList)
            {
                // A null element fails every is test and then throws at GetType in the enum check.
                if (param is bool)
                    PFSDllWrapper.pfsAddBool(pfsRoot, (bool)param);
                else if (param is int)
                    PFSDllWrapper.pfsAddInt(pfsRoot, (int)param);
                else if (param is uint)
                    PFSDllWrapper.pfsAddInt(pfsRoot, unchecked((int)(uint)param));
                else if (param is float)
                    PFSDllWrapper.pfsAddFloat(pfsRoot, (float)param);
                else if (param is double)
                    PFSDllWrapper.pfsAddDouble(pfsRoot, (double)param);
                else if (param is string)
                    PFSDllWrapper.pfsAddString(pfsRoot, (string)param);
                else if (param is DateTime)
                    PFSDllWrapper.pfsAddString(pfsRoot, ((DateTime)param).ToString(DateTimeFormat));
                else if (param.GetType().IsEnum)
                    PFSDllWrapper.pfsAddInt(pfsRoot, (int)param);
                else if (param is Guid)
                    PFSDllWrapper.pfsAddString(pfsRoot, param.ToString());
                else if (param is Array)
                {
                    // Arrays are flattened element by element, including nested arrays. A string
                    // is not an Array, so it reaches the string branch first.
                    foreach(var n in param as Array)
                    {
                        // Because n is typed object, the compiler wraps it in a new one-element
                        // params array rather than passing it as the list itself.
                        PfsWriteParams(pfsRoot, n);
                    }
                }
                else
                    throw new Exception("Unsupported pfs param type");
            }
        }

        public static void PfsWriteKeyword(IntPtr pfsRoot, string keyword, params object[] paramList)
        {
            PFSDllWrapper.pfsAddKeyword(pfsRoot, keyword);
            PfsWriteParams(pfsRoot, paramList);
        }

        /// <summary>
        /// Mirrors PfsWriteParams with the CLOB writers. addClob opens one CLOB before the values,
        /// and the recursive calls pass false so flattened array elements land in that same CLOB
        /// rather than each opening a new one.
        /// </summary>
        public static void PfsWriteClob(IntPtr pfsRoot, bool addClob, params object[] paramList)
        {
            if (addClob)
                PFSDllWrapper.pfsAddClob(pfsRoot);

            if (paramList == null)
                return;

            foreach (var param in paramList)
            {
                if (param is bool)
                    PFSDllWrapper.pfsAddClobBool(pfsRoot, (bool)param);
                else if (param is int)
                    PFSDllWrapper.pfsAddClobInt(pfsRoot, (int)param);
                else if (param is uint)
                    PFSDllWrapper.pfsAddClobInt(pfsRoot, unchecked((int)(uint)param));
                else if (param is float)
                    PFSDllWrapper.pfsAddClobFloat(pfsRoot, (float)param);
                else if (param is double)
                    PFSDllWrapper.pfsAddClobDouble(pfsRoot, (double)param);
                else if (param is string)
                    PFSDllWrapper.pfsAddClobString(pfsRoot, (string)param);
                else if (param is DateTime)
                    PFSDllWrapper.pfsAddClobString(pfsRoot, ((DateTime)param).ToString(DateTimeFormat));
                else if (param.GetType().IsEnum)
                    PFSDllWrapper.pfsAddClobInt(pfsRoot, (int)param);
                else if (param is Guid)
                    PFSDllWrapper.pfsAddClobString(pfsRoot, param.ToString());
                else if (param is Array)
                {
                    foreach (var n in param as Array)
                    {
                        PfsWriteClob(pfsRoot, false, n);
                    }
                }
                else
                    throw new Exception("Unsupported pfs CLOB param type");
            }
        }

        /// <summary>
        /// Adds the keyword and always opens a fresh CLOB for its values.
        /// </summary>
        public static void PfsWriteClob(IntPtr pfsRoot, string keyword, params object[] paramList)
        {
            PFSDllWrapper.pfsAddKeyword(pfsRoot, keyword);
            PfsWriteClob(pfsRoot, true, paramList);
        }

        /// <summary>
        /// The keyword overload below passes true, so a keyword gets its own CLOB holding the
        /// filename.
        /// </summary>
        public static void PfsWriteClobFilename(IntPtr pfsRoot, bool addClob, string filename)
        {
            if (addClob)
                PFSDllWrapper.pfsAddClob(pfsRoot);
            PFSDllWrapper.pfsAddClobFilename(pfsRoot, filename);
        }

        public static void PfsWriteClobFilename(IntPtr pfsRoot, string keyword, string filename)
        {
            PFSDllWrapper.pfsAddKeyword(pfsRoot, keyword);
            PfsWriteClobFilename(pfsRoot, true, filename);
        }

        public static string PfsReadClobFilename(IntPtr pfsClob)
        {
            return PFSDllWrapper.pfsGetClobFilename(pfsClob);
        }

        /// <summary>
        /// Unlike PfsReadParam, there is no zero-handle check or default, so the handle must point
        /// at an existing CLOB. The uint cast here uses the default unchecked context, so negative
        /// values wrap.
        /// </summary>
        public static T PfsReadClob<T>(IntPtr pfsClob)
        {
            object value = null;
            Type type = typeof(T);
            if (type == typeof(bool))
                value = PFSDllWrapper.pfsGetClobBool(pfsClob);
            else if (type == typeof(int) || type.IsEnum)
                value = PFSDllWrapper.pfsGetClobInt(pfsClob);
            else if (type == typeof(uint))
                value = (uint)PFSDllWrapper.pfsGetClobInt(pfsClob);
            else if (type == typeof(float))
                value = PFSDllWrapper.pfsGetClobFloat(pfsClob);
            else if (type == typeof(double))
                value = PFSDllWrapper.pfsGetClobDouble(pfsClob);
            else if (type == typeof(string))
                value = PFSDllWrapper.pfsGetClobString(pfsClob);
            else if (type == typeof(DateTime))
                value = DateTime.Parse(PFSDllWrapper.pfsGetClobString(pfsClob));
            else if (type == typeof(Guid))
                value = new Guid(PFSDllWrapper.pfsGetClobString(pfsClob));
            else
                throw new Exception("Unsupported pfs CLOB param type");

            return (T)value;
        }
    }
}
