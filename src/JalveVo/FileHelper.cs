/*
 * Reads and writes whole files as byte arrays, with string wrappers that encode text as UTF-16
 * (Encoding.Unicode) or UTF-8. The string methods only convert text and delegate to SetContenuto
 * or GetContenuto, which open, use and close one FileStream per call.
 */
using System.IO;
using System.Text;

namespace JalveVo
{
    internal class FileHelper
    {
        /// <summary>
        /// Decodes the whole file as UTF-16, so it only matches files written by
        /// SetContenutoString, not by the UTF-8 writer.
        /// </summary>
        public static string GetContenutoString(string filename)
        {
            byte[] b = GetContenuto(filename);
            return Encoding.Unicode.GetString(b);    
        }

        public static void SetContenutoString(string filename, string contenuto)
        {
            byte[] buffer = Encoding.Unicode.GetBytes(contenuto);
            SetContenuto(filename, buffer);
        }

        public static void SetContenutoStringUTF8(string filename, string contenuto)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(contenuto);
            SetContenuto(filename, buffer);
        }

        public static string GetContenutoStringUTF8(string filename)
        {
            byte[] b = GetContenuto(filename);
            return Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// Replaces the file: FileMode.Create truncates an existing file or creates a new one, then
        /// the whole buffer is written in one call.
        /// </summary>
        public static void SetContenuto(string filename, byte[] buffer)
        {
            Stream output = null;
            try
            {
                output = new FileStream(filename, FileMode.Create, FileAccess.Write);
                output.Write(buffer, 0, buffer.Length);
                output.Flush();
            }
            catch
            {
                throw;
            }
            finally
            {
                // The stream is closed even when writing fails; an error raised by Close itself is
                // ignored, so the earlier exception, if any, is the one the caller sees.
                if (output != null)
                {
                    try
                    {
                        output.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the whole file content; open or read errors reach the caller, and the stream is
        /// closed in every case.
        /// </summary>
        public static byte[] GetContenuto(string filename)
        {
            Stream input = null;
            byte[] buffer = null;
            try
            {
                input = new FileStream(filename, FileMode.Open, FileAccess.Read);
                // The buffer is sized from the length at open time, so a file that grows while
                // being read is cut to that length.
                buffer = new byte[input.Length];
                int letti = 0;
                int count = 0;
                // Read may return fewer bytes than asked, so the loop keeps reading at offset
                // letti until the buffer is full or Read returns 0; if the file shrinks, the
                // unread tail stays zero.
                while (letti < buffer.Length && (count = input.Read(buffer, letti, buffer.Length - letti)) > 0)
                {
                    letti += count;
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (input != null)
                {
                    try
                    {
                        input.Close();
                    }
                    catch
                    {
                    }
                }
            }
            return buffer;
        }
    }
}
