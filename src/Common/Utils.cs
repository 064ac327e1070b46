using System.IO;

namespace Common
{
    public static class Utils
    {
        /// <summary>
        /// Writes text to path, replacing the file.
        /// </summary>
        public static void WriteString2File(string text, string path)
        {
            File.WriteAllText(path, text);
        }
    }
}
