/*
 * Looks up one key in one section of an INI file by scanning the decoded text line by line. It
 * returns the first match, or null when there is none.
 */
using System.IO;

namespace JalveVo
{
    /// <summary>
    /// Lettura dei valori di un file INI
    /// </summary>
    internal class IniFile
    {
        /// <summary>
        /// Ritorna il valore della chiave nella sezione indicata, null se non esiste
        /// </summary>
        public static string Read(string filename, string sezione, string key)
        {
            byte[] buffer = FileHelper.GetContenuto(filename);
            // Decoded with the platform's default encoding, not detected from the file.
            string text = System.Text.Encoding.Default.GetString(buffer, 0, buffer.Length);
            bool inSezione = false;

            using (StringReader reader = new StringReader(text))
            {
                string riga;
                while ((riga = reader.ReadLine()) != null)
                {
                    riga = riga.Trim();
                    if (riga.StartsWith(";"))
                    {
                        continue;
                    }
                    if (riga.StartsWith("[") && riga.EndsWith("]"))
                    {
                        // Each header line switches the state. A key is matched only inside a
                        // section whose name equals the requested one, ignoring case and
                        // surrounding spaces.
                        inSezione = string.Compare(riga.Substring(1, riga.Length - 2).Trim(), sezione, true) == 0;
                    }
                    else if (inSezione)
                    {
                        int uguale = riga.IndexOf('=');
                        if (uguale > 0 && string.Compare(riga.Substring(0, uguale).Trim(), key, true) == 0)
                        {
                            // The value keeps any spaces after '='. For the line " Key = v ",
                            // trimming gives "Key = v", uguale is 4, and the value is " v".
                            return riga.Substring(uguale + 1);
                        }
                    }
                }
            }

            return null;
        }
    }
}
