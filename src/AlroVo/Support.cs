/*
 * Finds a per-user folder under the Documents folder, creating it on demand, builds a log file
 * path inside that folder, and joins command-line arguments into a single string.
 */
using System;
using System.IO;
using System.Text;

namespace AlroVo
{
    internal class Support
    {
        public static string SystemCenterInMyDocuments
        {
            get
            {
                // Every access creates Documents\Galvonia\SystemCenter if it is missing.
                // CreateDirectory also makes the intermediate Galvonia folder.
                string myDocumentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string ourFolder = Path.Combine(myDocumentsFolder, "Galvonia");
                string systemCenterFolder = Path.Combine(ourFolder, "SystemCenter");

                if (!Directory.Exists(systemCenterFolder))
                    Directory.CreateDirectory(systemCenterFolder);

                return systemCenterFolder;
            }
        }/*SystemCenterInMyDocuments*/

        public static string RangelogFile
        {
            get
            {
                // Goes through SystemCenterInMyDocuments, so the folder exists by the time the
                // path is returned; the file itself is not created here.
                return System.IO.Path.Combine(SystemCenterInMyDocuments, "rangelog.txt");
            }
        }

        public static string ArgsString(string[] args)
        {
            StringBuilder sb = new StringBuilder();
            // Every argument gets a trailing space, so {"a","b"} gives "a b " and an empty array
            // gives an empty string.
            foreach (string arg in args)
                sb.Append(arg + " ");
            return sb.ToString();
        }
    }
}
