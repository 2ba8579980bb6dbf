/*
 * Command-line entry point that splits the arguments into a command, up to two positional file
 * names and option values, validates them, and dispatches each command to SecurityEnviroment.
 * Encrypt, decrypt, sign and verify all load the source file first. Each then picks one of four
 * sources: a key file, a certificate subject, a certificate file, or the -p password. Every
 * outcome is printed, either as a Localizzazione message or as an exception's message. The return
 * value is the exit code: 0 on success or on a valid signature, 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalveVo;

namespace AlviDor
{
    /// <summary>
    /// Avvio del programma: AlviDor.exe Command source_file dest_file [options]
    /// </summary>
    internal class Program
    {
        private const string SEZIONE_RISULTATI = "RESULT";

        public static int Main(string[] args)
        {
            List<string> file = new List<string>();
            Dictionary<string, string> opzioni = new Dictionary<string, string>();
            // Index 0 is the command, so scanning starts at 1. A listed option consumes the
            // following argument as its value, and anything else is positional. Example: -c a.txt
            // b.bin -p x gives file = [a.txt, b.bin] and -p = x.
            for (int i = 1; i < args.Length; i++)
            {
                if (Array.IndexOf(new string[] { "-p", "-cert", "-pc", "-key", "-pk" }, args[i]) != -1)
                {
                    // An option given as the last argument has no value and is stored as null. A
                    // repeated option keeps its last value.
                    opzioni[args[i]] = (i + 1 < args.Length) ? args[++i] : null;
                }
                else
                {
                    file.Add(args[i]);
                }
            }
            string comando = args.Length > 0 ? args[0] : string.Empty;
            string origine = file.Count > 0 ? file[0] : null;
            // Positional arguments beyond the second are ignored.
            string destinazione = file.Count > 1 ? file[1] : null;
            string password = Opzione(opzioni, "-p");
            string cert = Opzione(opzioni, "-cert");
            string pwdCert = Opzione(opzioni, "-pc");
            string chiave = Opzione(opzioni, "-key");
            string pwdChiave = Opzione(opzioni, "-pk");
            // A -cert value containing '=' is treated as a certificate subject and goes to the
            // overloads without a certificate password. Otherwise it is a certificate file, opened
            // with the -pc password.
            bool soggetto = cert != null && cert.Contains("=");

            // Rejects unknown commands, and any command other than -info that has no source. For
            // "-c -p x" the -p consumes x, so no source remains.
            if (Array.IndexOf(new string[] { "-c", "-d", "-f", "-vf", "-k", "-info" }, comando) == -1 || (comando != "-info" && origine == null))
            {
                Console.WriteLine(Localizzazione.GetMessaggioError("ERR_LINEA_COMANDO"));
                Console.WriteLine(Localizzazione.GetUse());
                return 1;
            }

            try
            {
                if (comando == "-info")
                {
                    Console.WriteLine(Localizzazione.GetInfo());
                    return 0;
                }
                if (comando == "-k")
                {
                    // For -k the source is the target folder. The second positional argument, if
                    // any, is the password for the generated keys, passed as UTF-8 bytes.
                    SecurityEnviroment.CreaKeysAsimmetriche(origine, destinazione != null ? Encoding.UTF8.GetBytes(destinazione) : null);
                    Console.WriteLine(Localizzazione.GetMessaggio(SEZIONE_RISULTATI, "RESULT_OK"));
                    return 0;
                }

                SecurityEnviroment se = new SecurityEnviroment();
                se.LoadFile(origine);
                se.Key = password != null ? Encoding.UTF8.GetBytes(password) : null;
                if (comando == "-vf")
                {
                    // For -vf the destination is the existing signature file. The exit code
                    // follows the verification result, so an invalid signature returns 1.
                    bool valida;
                    if (cert == null)
                    {
                        valida = se.VerificaFirmaDaFile(destinazione, chiave);
                    }
                    else if (soggetto)
                    {
                        valida = se.VerificaFirmaCertificatoDaFile(destinazione, cert);
                    }
                    else
                    {
                        valida = se.VerificaFirmaCertificatoDaFile(destinazione, cert, pwdCert);
                    }
                    Console.WriteLine(Localizzazione.GetMessaggio(SEZIONE_RISULTATI, valida ? "FIRMA_OK" : "FIRMA_NO_OK"));
                    return valida ? 0 : 1;
                }

                if (comando == "-f")
                {
                    if (cert == null)
                    {
                        // With no certificate, the signing key comes from -key, protected by -pk.
                        se.SaveFirma(destinazione, chiave, pwdChiave);
                    }
                    else if (soggetto)
                    {
                        se.SaveFirmaDaCertificato(destinazione, cert);
                    }
                    else
                    {
                        se.SaveFirmaDaCertificato(destinazione, cert, pwdCert);
                    }
                }
                else if (comando == "-c")
                {
                    // A -key file takes precedence over -cert. With neither, encryption uses the
                    // -p password.
                    if (chiave != null)
                    {
                        se.CriptaConChiavePubblica(chiave);
                    }
                    else if (soggetto)
                    {
                        se.CriptaConCertificato(cert);
                    }
                    else if (cert != null)
                    {
                        se.CriptaConCertificato(cert, pwdCert);
                    }
                    else
                    {
                        se.Cripta();
                    }
                    se.SaveFile(destinazione);
                }
                else
                {
                    // Only -d reaches here, since the command was validated above. The branch
                    // order mirrors encryption.
                    if (chiave != null)
                    {
                        se.DecriptaConChiavePrivata(chiave, pwdChiave);
                    }
                    else if (soggetto)
                    {
                        se.DecriptaConCertificato(cert);
                    }
                    else if (cert != null)
                    {
                        se.DecriptaConCertificato(cert, pwdCert);
                    }
                    else
                    {
                        se.Decripta();
                    }
                    se.SaveFile(destinazione);
                }
                Console.WriteLine(Localizzazione.GetMessaggio(SEZIONE_RISULTATI, "RESULT_OK"));
                return 0;
            }
            catch (Exception ex)
            {
                // Every failure ends here, including errors raised by SecurityEnviroment. Only the
                // message is printed, and the exit code is 1.
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Returns null both when the option is absent and when it was given without a value.
        /// </summary>
        private static string Opzione(Dictionary<string, string> opzioni, string nome)
        {
            return opzioni.ContainsKey(nome) ? opzioni[nome] : null;
        }
    }
}
