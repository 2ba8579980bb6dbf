using System;
using System.Collections;
using System.IO;
using System.Reflection;
using AlviDor;

namespace JalveVo
{
    /// <summary>
    /// Classe per i messaggi di errore in diverse lingue
    /// </summary>
    internal class Localizzazione
    {
        private const string ERR_CONFIG = "Invalid configuration";

        /// <summary>
        /// Fallback messages keyed by the same names used as keys in the language file; texts
        /// holding {0} are format strings that the caller fills in.
        /// </summary>
        public Hashtable msgDefault = new Hashtable();
        /// <summary>
        /// Fallback usage text; {0} is replaced with the executable's file name by GetUse.
        /// </summary>
        public string msgUse =
        "\r\n{0} [Command] source_file dest_file \r\n \r\nList Commands:  \r\n -c             crypt"
        + "\r\n -d             decrypts"
        + "\r\n -f             creates the signing of the document file"
        + "\r\n -vf            checks the signature of the document file"
        + "\r\n -k <dir> <pwd> creates the asymmetric key pair "
        + "\r\n -p <password>  sets the password for symmetric "
        +"\r\n                encrypt / decrypt the file"
        +"\r\n -cert <..>     pathname of the x.509 certificate or subject"
        +"\r\n                to recover from the store (cn=miocert)"
        +"\r\n -pc <password> sets the password to open the certificate"
        +"\r\n -key <..>      pathname of the asymmetric key"
        +"\r\n -pk <password> sets the password to open the asymmetric key"
        +"\r\n -info          displays information about the program";

        /// <summary>
        /// Fills the fallback table; Hashtable.Add throws on a repeated key, so every new entry
        /// needs a distinct name.
        /// </summary>
        public Localizzazione()
        {
            msgDefault.Add("ERR_TESTO_INVALIDO", "text can not be null or empty");
            msgDefault.Add("ERR_FIRMA_INVALIDA", "the signature can not be null or empty");
            msgDefault.Add("ERR_KEY_INVALIDA","invalid key");
            msgDefault.Add("ERR_IV_INVALIDO","invalid Initialization Vector"); 
            msgDefault.Add("ERR_PASSWORD_ERRATA", "incorrect password or corrupt text");
            msgDefault.Add("ERR_PASSWORD_INVALIDA", "the password can not be null or empty"); 
            msgDefault.Add("ERR_LUNG_PASSWORD_INVALIDA", "password can not be shorter than 8 characters or more than 32 characters");
            msgDefault.Add("ERR_FILENAME_INVALIDO", "you must specify the filename");
            msgDefault.Add("ERR_INVALID_DIR", "the specified folder is invalid or not exist"); 
            msgDefault.Add("ERR_KEY_EXISTS","in the folder you are already Keys");
            msgDefault.Add("ERR_KEY_NOT_EXISTS","the pathname of the key is not exist");
            msgDefault.Add("ERR_CERTIFICATO_NOT_EXISTS","the pathname of the certificate does not exist");
            msgDefault.Add("ERR_CERTIFICATO_NOT_FOUND", "the certificate is not found or is no longer valid as of today");
            msgDefault.Add("ERR_CERTIFICATO_SENZA_CHIAVE_PRIVATA", "the certificate does not have the private key");
            msgDefault.Add("ERR_KEY_PUBLIC_ERROR", "to encrypt requires only the public key"); 
            msgDefault.Add("ERR_KEY_PUBLIC_MAX_SIZE", "you can encrypt a maximum of {0} bytes"); 
            msgDefault.Add("ERR_KEY_PRIVATE_ERROR", "is required to decrypt the private key");
            msgDefault.Add("ERR_KEY_PRIVATE_ERROR_SIGNATURE", "to sign the text of the private key is required");
            msgDefault.Add("ERR_KEY_PUBLIC_ERROR_SIGNATURE", "to verify the signature is only required the public key");
            msgDefault.Add("ERR_KEY_PRIVATE_MAX_SIZE", "you can decrypt at most {0} bytes"); 
            msgDefault.Add("ERR_VERSION", "the text was encrypted with a newer version of CRIPTO ENGINE");
            msgDefault.Add("ERR_SIZE_FILE","the text is corrupt or has been encrypted with an asymmetric public key");
            msgDefault.Add("ERR_FORMATO_KEY", "the key is not in the expected format. The key could be encrypted or corrupted");
            msgDefault.Add("ERR_FORMATO_FIRMA", "the signature is not in the expected format. The signature may be encrypted or corrupted");
            msgDefault.Add("ERR_KEY_CRIPTATA","the key is encrypted. You need to provide your password");
            msgDefault.Add("ERR_FILE_GIA_CRIPTATO","the text is already encrypted");
            msgDefault.Add("ERR_FILE_NON_CRIPTATO","the text is not encrypted");
            msgDefault.Add("ERR_FILE_NON_CRIPTATO_CON_CHIAVE_PUBBLICA","the text is not encrypted with the public key");
            msgDefault.Add("ERR_CERTIFICATO_NON_SUPPORTATO", "the asymmetric algorithm used by the certificate is not supported");
            msgDefault.Add("ERR_LINEA_COMANDO","arguments of the command line is not valid");
            msgDefault.Add("ERR_FILE_NOT_FOUND","file {0} not found");
            msgDefault.Add("ERR_PASSWORD_CERTIFICATO", "incorrect certificate password");
            msgDefault.Add("RESULT_OK","command executed correctly"); 
            msgDefault.Add("FIRMA_OK","valid signing");
            msgDefault.Add("FIRMA_NO_OK","signing invalid");
        }


        /// <summary>
        /// Throws when no language file is configured, which callers treat like any other lookup
        /// failure and answer with the built-in defaults.
        /// </summary>
        private static string GetFileIni()
        {
            if (Configuratore.Default.LanguageFile == null || Configuratore.Default.LanguageFile.Length == 0) throw new ApplicationException(ERR_CONFIG);
            return Path.Combine(Environment.CurrentDirectory, Configuratore.Default.LanguageFile);
        }

        /// <summary>
        /// Looks the key up in the ERROR section of the language file.
        /// </summary>
        public static string GetMessaggioError(string key)
        {
            return GetMessaggio("ERROR", key);
        }

        /// <summary>
        /// The whole language file is decoded with Encoding.Default, the system's default code
        /// page, not UTF-16 as FileHelper.GetContenutoString would use.
        /// </summary>
        public static string GetUse()
        {
            string msgUse = string.Empty;
            string nomeProg = GetNomeEseguibile();
            try
            {

                string fileIni = GetFileIni();
                byte[] buffer = FileHelper.GetContenuto(fileIni);
                string text = System.Text.Encoding.Default.GetString(buffer, 0, buffer.Length);
                string startSection = "[USE]";
                string endSection = "[/USE]";
                int v1 = text.IndexOf(startSection);
                int v2 = text.IndexOf(endSection);
                // Takes the text between [USE] and [/USE]; for "[USE]abc[/USE]" v1 moves from 0 to
                // 5, v2 is 8, and Substring(5, 3) gives "abc". If [/USE] is missing (v2 = -1) or
                // appears before the start tag, the difference is not positive and the rest of the
                // file is used.
                if (v1 != -1)
                {
                    v1 += startSection.Length;
                    if ((v2 - v1) > 0)
                    {
                        msgUse = text.Substring(v1, v2 - v1);
                    }
                    else
                    {
                        msgUse = text.Substring(v1);
                    }
                }
                // An empty block counts as a failure, so the catch below also supplies the
                // built-in text in that case.
                if (msgUse == null || msgUse.Length == 0) throw new ApplicationException(ERR_CONFIG);
            }
            catch 
            {
                msgUse = new Localizzazione().msgUse;
            }
            // Every semicolon is removed before the {0} placeholder is filled with the executable
            // name.
            return string.Format(msgUse.Replace(";", string.Empty), nomeProg);
        }

        /// <summary>
        /// args[0] holds the program path; only its file name is kept, and the result is empty when
        /// no arguments are available.
        /// </summary>
        private static string GetNomeEseguibile()
        {
            string nomeProg = string.Empty;
            string[] args = Environment.GetCommandLineArgs();
            if (args != null && args.Length > 0)
            {
                nomeProg = Path.GetFileName(args[0]);
            }
            return nomeProg;
        }

        /// <summary>
        /// Failure to read the file, a missing configuration, or an empty or whitespace-only value
        /// all lead to the catch block, which uses the built-in message for the key.
        /// </summary>
        public static string GetMessaggio(string sezione, string key)
        {
            string messaggio = string.Empty;
            try
            {
                string fileIni = GetFileIni();
                messaggio = IniFile.Read(fileIni, sezione, key).Trim();
                if (messaggio == null || messaggio.Length == 0) throw new ApplicationException(ERR_CONFIG);
            }
            catch 
            {
                Localizzazione loc = new Localizzazione();
                if (loc.msgDefault.ContainsKey(key))
                {
                    messaggio = loc.msgDefault[key].ToString();
                }
                // Thrown from inside the catch block, so it reaches the caller: a key absent from
                // both the language file and msgDefault ends in ApplicationException("Invalid
                // configuration").
                if (messaggio == null || messaggio.Length == 0) throw new ApplicationException(ERR_CONFIG);
            }
            return messaggio;
        }

        /// <summary>
        /// Returns the executable name followed by one line for each AssemblyCopyrightAttribute on
        /// this assembly; with none, only the name is returned.
        /// </summary>
        internal static string GetInfo()
        {
            string nomeProg = GetNomeEseguibile();
            Assembly assembly = Assembly.GetAssembly(typeof(Localizzazione));

            object[] attributes = assembly.GetCustomAttributes(false);
            foreach (object attribute in attributes)
            {
                if (attribute is AssemblyCopyrightAttribute)
                {
                    nomeProg += "\n" + ((AssemblyCopyrightAttribute)attribute).Copyright;
                }
            }

            return nomeProg;
        }

    }
}
