using System.IO;

namespace DR
{
    public static class Dlib
    {
        /// <summary>
        /// Writes text to the file at path, replacing what it held.
        /// </summary>
        public static void SaveTextToFile(string text, string path)
        {
            File.WriteAllText(path, text);
        }
    }
}
