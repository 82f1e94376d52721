/*
 * Keeps one shared Logger, created on first request, whose Log overloads replace the whole content
 * of the given file with the supplied lines. A single string is first wrapped in a one-item list.
 */
using System.Collections.Generic;
using System.IO;

namespace HotstartFileGenerator
{
    public class Logger
    {
        private static Logger _logger;
        private Logger()
        {
        }

        public static Logger GetLogger()
        {
            if (_logger == null)
            {
                _logger = new Logger();
            }
            return _logger;
        }

        public void Log(string filePath, string info)
        {
            List<string> infos = new List<string>();
            infos.Add(info);
            Log(filePath,infos);
        }

        public void Log(string filePath, List<string> infos)
        {
            File.WriteAllLines(filePath, infos);
        }
    }
}
