/*
 * Runs Program.Main in-process for every command, capturing its console output and comparing it
 * with the exact English message and the exit code. Each test works in its own temporary folder on
 * a plain text file. The files test.cer and test.pfx are opened relative to the folder of the test
 * binaries. Parallel runs are disabled for the assembly because the tests change the current
 * directory and Console.Out, which the whole process shares.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlviDor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviDor.Tests
{
    /// <summary>
    /// Ogni comando dell'uso, eseguito dal Main come lo esegue il programma
    /// </summary>
    public class ProgramTest
    {
        /// <summary>
        /// A new folder per instance. xUnit builds a new instance for each test, so tests never see
        /// each other's files.
        /// </summary>
        private readonly string cartella = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string testo;

        public ProgramTest()
        {
            // LocalizzazioneTest moves the current directory to a temporary folder, so it is reset
            // here for the relative certificate names.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(cartella);
            testo = File("testo.txt");
            System.IO.File.WriteAllText(testo, "contenuto del documento da proteggere");
        }

        /// <summary>
        /// Console.Out is restored in finally, so a throwing Main does not leave later output
        /// captured. LocalizzazioneTest also uses this helper.
        /// </summary>
        internal static string Esegui(out int codice, params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                codice = Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Trim();
        }

        /// <summary>
        /// Because this method is named File, it hides System.IO.File inside the class, so file
        /// calls are written fully qualified.
        /// </summary>
        private string File(string nome)
        {
            return Path.Combine(cartella, nome);
        }

        private void AssertEsito(string atteso, params string[] args)
        {
            int codice;
            Assert.Equal(atteso, Esegui(out codice, args));
            // Only the two success messages pair with exit code 0. Every other message must come
            // with exit code 1.
            Assert.Equal(atteso == "command executed correctly" || atteso == "valid signing" ? 0 : 1, codice);
        }

        private void AssertStessoTesto(string nome)
        {
            Assert.Equal(System.IO.File.ReadAllText(testo), System.IO.File.ReadAllText(File(nome)));
        }

        [Fact]
        public void CriptaEDecriptaConPassword()
        {
            AssertEsito("command executed correctly", "-c", testo, File("c.bin"), "-p", "password1");
            AssertEsito("command executed correctly", "-d", File("c.bin"), File("d.txt"), "-p", "password1");
            AssertStessoTesto("d.txt");
            AssertEsito("command executed correctly", "-c", testo, File("c2.bin"), "-p", "password1");
            // Two encryptions with the same password must not give the same bytes.
            Assert.NotEqual(System.IO.File.ReadAllBytes(File("c.bin")), System.IO.File.ReadAllBytes(File("c2.bin")));
            AssertEsito("incorrect password or corrupt text", "-d", File("c.bin"), File("e.txt"), "-p", "password2");
            // Without -p the key is null, and the missing password must be reported as an error.
            AssertEsito("the password can not be null or empty", "-c", testo, File("f.bin"));
            // Only one positional argument is given, so there is no destination.
            AssertEsito("you must specify the filename", "-c", testo, "-p", "password1");
            AssertEsito("the text is already encrypted", "-c", File("c.bin"), File("g.bin"), "-p", "password1");
        }

        [Fact]
        public void CriptaEDecriptaConChiavi()
        {
            Directory.CreateDirectory(File("chiavi"));
            AssertEsito("command executed correctly", "-k", File("chiavi"));
            // A second -k into a folder that already holds keys is refused.
            AssertEsito("in the folder you are already Keys", "-k", File("chiavi"));
            AssertEsito("command executed correctly", "-c", testo, File("c.bin"), "-key", File("chiavi/publicKey.txt"));
            AssertEsito("command executed correctly", "-d", File("c.bin"), File("d.txt"), "-key", File("chiavi/privateKey.txt"));
            AssertStessoTesto("d.txt");
            // The private key file is rejected for encryption.
            AssertEsito("to encrypt requires only the public key", "-c", testo, File("e.bin"), "-key", File("chiavi/privateKey.txt"));
        }

        [Fact]
        public void DecriptaConChiavePrivataProtetta()
        {
            // The second positional argument of -k becomes the password protecting the private
            // key.
            AssertEsito("command executed correctly", "-k", cartella, "segreto123");
            AssertEsito("command executed correctly", "-c", testo, File("c.bin"), "-key", File("publicKey.txt"));
            AssertEsito("the key is encrypted. You need to provide your password", "-d", File("c.bin"), File("d.txt"), "-key", File("privateKey.txt"));
            AssertEsito("command executed correctly", "-d", File("c.bin"), File("d.txt"), "-key", File("privateKey.txt"), "-pk", "segreto123");
            AssertStessoTesto("d.txt");
        }

        [Fact]
        public void FirmaEVerificaConChiavi()
        {
            AssertEsito("command executed correctly", "-k", cartella);
            AssertEsito("command executed correctly", "-f", testo, File("firma.txt"), "-key", File("privateKey.txt"));
            AssertEsito("valid signing", "-vf", testo, File("firma.txt"), "-key", File("publicKey.txt"));
            // Appending one character to the signed file must make the same signature invalid.
            System.IO.File.AppendAllText(testo, ".");
            AssertEsito("signing invalid", "-vf", testo, File("firma.txt"), "-key", File("publicKey.txt"));
        }

        [Fact]
        public void CriptaFirmaEVerificaConFileCertificato()
        {
            AssertEsito("command executed correctly", "-c", testo, File("c.bin"), "-cert", "test.cer");
            // The .cer file holds only the public key, so it can encrypt but not decrypt.
            AssertEsito("the certificate does not have the private key", "-d", File("c.bin"), File("d.txt"), "-cert", "test.cer");
            AssertEsito("incorrect certificate password", "-d", File("c.bin"), File("d.txt"), "-cert", "test.pfx", "-pc", "sbagliata");
            AssertEsito("command executed correctly", "-d", File("c.bin"), File("d.txt"), "-cert", "test.pfx", "-pc", "certpwd1");
            AssertStessoTesto("d.txt");
            AssertEsito("command executed correctly", "-f", testo, File("firma.txt"), "-cert", "test.pfx", "-pc", "certpwd1");
            // Checks the signature independently of the program. The file must hold Base64 of an
            // RSA SHA-256 signature over the document bytes, verifiable with the certificate's
            // public key.
            RSACryptoServiceProvider pubblica = (RSACryptoServiceProvider)new X509Certificate2("test.cer").PublicKey.Key;
            Assert.True(pubblica.VerifyData(System.IO.File.ReadAllBytes(testo), "SHA256", Convert.FromBase64String(System.IO.File.ReadAllText(File("firma.txt")))));
            AssertEsito("valid signing", "-vf", testo, File("firma.txt"), "-cert", "test.cer");
            System.IO.File.AppendAllText(testo, ".");
            AssertEsito("signing invalid", "-vf", testo, File("firma.txt"), "-cert", "test.cer");
        }

        [Fact]
        public void CriptaConSoggettoDelloStore()
        {
            // "cn=nessuno" contains '=', so it is looked up as a subject and is not found.
            AssertEsito("the certificate is not found or is no longer valid as of today", "-c", testo, File("c.bin"), "-cert", "cn=nessuno");
            X509Certificate2 certificato = new X509Certificate2("test.cer");
            // The certificate is added to the current user's store only for this test and removed
            // in finally, even if an assertion fails.
            X509Store store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificato);
            try
            {
                AssertEsito("command executed correctly", "-c", testo, File("c.bin"), "-cert", "cn=alvidortest");
                // Decryption with test.pfx must succeed, so the certificate found by subject must
                // carry the same public key.
                AssertEsito("command executed correctly", "-d", File("c.bin"), File("d.txt"), "-cert", "test.pfx", "-pc", "certpwd1");
                AssertStessoTesto("d.txt");
            }
            finally
            {
                store.Remove(certificato);
                store.Close();
            }
        }

        [Fact]
        public void Info()
        {
            int codice;
            Assert.EndsWith("Copyright (c) AlviDor", Esegui(out codice, "-info"));
            Assert.Equal(0, codice);
        }

        [Fact]
        public void LineaDiComandoNonValida()
        {
            // Four bad command lines: no arguments, an unknown command, a command with no source,
            // and -p swallowing password1 so that no source remains.
            foreach (string[] args in new string[][] { new string[0], new string[] { "-x", testo }, new string[] { "-c" }, new string[] { "-c", "-p", "password1" } })
            {
                int codice;
                string output = Esegui(out codice, args);
                Assert.StartsWith("arguments of the command line is not valid", output);
                Assert.Contains("-pk <password> sets the password to open the asymmetric key", output);
                Assert.Equal(1, codice);
            }
        }
    }
}
