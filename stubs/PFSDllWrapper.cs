// Stand-in for the native setup-file (PFS) library, which no registry serves here. It parses the
// plain-text setup file into a tree in memory and hands out IntPtr handles to its nodes and values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DHI.PFS
{
    /// <summary>
    /// [Name] opens a target or section and EndSect closes it; inside, Keyword = value, value, ...
    /// A value is kept as its text ('string' and |file name| without the quotes or bars) and parsed
    /// on read. // starts a comment. Names and values are counted from 1.
    /// </summary>
    public static class PFSDllWrapper
    {
        private class Node
        {
            public string Name;
            public bool IsKeyword;
            public Node Parent;
            /// <summary>
            /// The section that writers append to, when this node is the root handed to them.
            /// </summary>
            public Node Open;
            public List<Node> Children = new List<Node>();
            /// <summary>
            /// Each value is a string, or a CLOB: a queue of strings that its readers take in
            /// order.
            /// </summary>
            public List<object> Values = new List<object>();
        }

        #region Handles
        private static IntPtr _Handle(object target)
        {
            return target == null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(target));
        }

        private static T _Get<T>(IntPtr handle)
        {
            return (T)GCHandle.FromIntPtr(handle).Target;
        }

        private static IntPtr _Child(IntPtr parent, string name, int number, bool isKeyword)
        {
            if (parent == IntPtr.Zero)
                return IntPtr.Zero;
            return _Handle(_Get<Node>(parent).Children.Where(x => x.IsKeyword == isKeyword && x.Name == name).ElementAtOrDefault(number - 1));
        }
        #endregion

        #region Read
        /// <summary>
        /// IntPtr.Zero when the file can't be read or closes more sections than it opens.
        /// </summary>
        public static IntPtr pfsLoadFile(string filePath, bool flag)
        {
            if (!File.Exists(filePath))
                return IntPtr.Zero;

            Node root = new Node();
            Node section = root;
            foreach (string rawLine in File.ReadLines(filePath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    Node child = new Node { Name = line.Substring(1, line.IndexOf(']') - 1).Trim(), Parent = section };
                    section.Children.Add(child);
                    section = child;
                }
                else if (line.StartsWith("EndSect"))
                {
                    if (section.Parent == null)
                        return IntPtr.Zero;
                    section = section.Parent;
                }
                else if (equals > 0 && !line.StartsWith("//"))
                {
                    Node keyword = new Node { Name = line.Substring(0, equals).Trim(), IsKeyword = true };
                    keyword.Values.AddRange(_SplitValues(line.Substring(equals + 1)));
                    section.Children.Add(keyword);
                }
            }
            return _Handle(root);
        }

        /// <summary>
        /// Splits at commas outside '...' and |...|, drops the quotes and bars, and stops at a //
        /// outside them.
        /// </summary>
        private static List<string> _SplitValues(string text)
        {
            List<string> values = new List<string>();
            StringBuilder value = new StringBuilder();
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                    else
                        value.Append(c);
                }
                else if (c == '\'' || c == '|')
                    quote = c;
                else if (c == ',')
                {
                    values.Add(value.ToString().Trim());
                    value.Clear();
                }
                else if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                    break;
                else
                    value.Append(c);
            }
            values.Add(value.ToString().Trim());
            return values;
        }

        public static IntPtr pfsTargetByNameNum(IntPtr handle, string name, int number) => _Child(handle, name, number, false);
        public static IntPtr pfsSectionByNameNum(IntPtr section, string name, int number) => _Child(section, name, number, false);
        public static IntPtr pfsKeywordByNameNum(IntPtr section, string name, int number) => _Child(section, name, number, true);

        public static IntPtr pfsParamByNum(IntPtr keyword, int number)
        {
            return _Handle(_Get<Node>(keyword).Values.ElementAtOrDefault(number - 1));
        }

        public static string pfsGetString(IntPtr param) => _Get<string>(param);
        public static string pfsGetFilename(IntPtr param) => _Get<string>(param);
        public static bool pfsGetBool(IntPtr param) => bool.Parse(_Get<string>(param));
        public static int pfsGetInt(IntPtr param) => int.Parse(_Get<string>(param), CultureInfo.InvariantCulture);
        public static float pfsGetFloat(IntPtr param) => float.Parse(_Get<string>(param), CultureInfo.InvariantCulture);
        public static double pfsGetDouble(IntPtr param) => double.Parse(_Get<string>(param), CultureInfo.InvariantCulture);
        #endregion

        #region Write
        private static Node _Current(IntPtr handle)
        {
            Node root = _Get<Node>(handle);
            return root.Open ?? root;
        }

        private static Node _LastKeyword(IntPtr handle)
        {
            return _Current(handle).Children.Last(x => x.IsKeyword);
        }

        private static void _Add(IntPtr handle, object value)
        {
            _LastKeyword(handle).Values.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static void _AddClob(IntPtr handle, object value)
        {
            ((Queue<string>)_LastKeyword(handle).Values.Last()).Enqueue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static string _NextClobItem(IntPtr clob) => _Get<Queue<string>>(clob).Dequeue();

        public static void pfsAddSection(IntPtr handle, string name)
        {
            Node current = _Current(handle);
            Node section = new Node { Name = name, Parent = current };
            current.Children.Add(section);
            _Get<Node>(handle).Open = section;
        }

        public static void pfsEndSection(IntPtr handle) => _Get<Node>(handle).Open = _Current(handle).Parent;
        public static void pfsAddKeyword(IntPtr handle, string name) => _Current(handle).Children.Add(new Node { Name = name, IsKeyword = true });
        public static void pfsAddBool(IntPtr handle, bool value) => _Add(handle, value);
        public static void pfsAddInt(IntPtr handle, int value) => _Add(handle, value);
        public static void pfsAddFloat(IntPtr handle, float value) => _Add(handle, value);
        public static void pfsAddDouble(IntPtr handle, double value) => _Add(handle, value);
        public static void pfsAddString(IntPtr handle, string value) => _Add(handle, value);
        public static void pfsAddFilename(IntPtr handle, string value) => _Add(handle, value);

        public static void pfsAddClob(IntPtr handle) => _LastKeyword(handle).Values.Add(new Queue<string>());
        public static void pfsAddClobBool(IntPtr handle, bool value) => _AddClob(handle, value);
        public static void pfsAddClobInt(IntPtr handle, int value) => _AddClob(handle, value);
        public static void pfsAddClobFloat(IntPtr handle, float value) => _AddClob(handle, value);
        public static void pfsAddClobDouble(IntPtr handle, double value) => _AddClob(handle, value);
        public static void pfsAddClobString(IntPtr handle, string value) => _AddClob(handle, value);
        public static void pfsAddClobFilename(IntPtr handle, string value) => _AddClob(handle, value);

        public static bool pfsGetClobBool(IntPtr clob) => bool.Parse(_NextClobItem(clob));
        public static int pfsGetClobInt(IntPtr clob) => int.Parse(_NextClobItem(clob), CultureInfo.InvariantCulture);
        public static float pfsGetClobFloat(IntPtr clob) => float.Parse(_NextClobItem(clob), CultureInfo.InvariantCulture);
        public static double pfsGetClobDouble(IntPtr clob) => double.Parse(_NextClobItem(clob), CultureInfo.InvariantCulture);
        public static string pfsGetClobString(IntPtr clob) => _NextClobItem(clob);
        public static string pfsGetClobFilename(IntPtr clob) => _NextClobItem(clob);
        #endregion
    }
}
