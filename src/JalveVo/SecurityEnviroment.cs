/*
 * Wraps one byte buffer with password-based encryption, hybrid RSA encryption (using XML key files
 * or X.509 certificates) and RSA signatures, plus helpers that load and save that buffer. Instance
 * methods read and replace the dati field and hand the work to static methods. A typical sequence
 * is LoadFile or Dati, then a Cripta, Decripta or firma call, then SaveFile. AddHeaderCripto
 * frames every symmetric output as marker bytes, a 4-byte version, a 4-byte payload length and the
 * payload; in version 2 the payload is a 16-byte salt followed by AES-256 ciphertext keyed through
 * PBKDF2. Hybrid outputs append an RSA-encrypted random 16-character password after that frame,
 * and RemoveHeaderCripto tells the two forms apart by the bytes left over past the recorded
 * length.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace JalveVo
{
    /// <summary>
    /// Classe che offre varie funzioni di criptazione/decriptazione e firma
    /// </summary>
    internal class SecurityEnviroment
    {
        // Costanti
        private const string HEADER_CRIPTO = "ALVIDOR";
        /// <summary>
        /// Alphabet for GetRandomPassword: 72 characters (10 digits, 25 upper-case letters, 25
        /// lower-case letters, 12 symbols). A random index modulo its length picks each character,
        /// so changing it changes which passwords can be produced but not the format of stored
        /// data.
        /// </summary>
        private const string CHAR_PASSWORD_RANDOM = "1234567890ABCDEFGHILMNOPQRSTUVZWYKJabcdefghilmnopqrstuvzwykj*=$%?!#@[]<>";
        // Versione 1: chiave e IV dal solo hash della password; versione 2: dalla password e da un sale casuale in testa al contenuto
        private const int HEADER_CRIPTO_VERSIONE = 2;
        /// <summary>
        /// Bytes of random salt that CriptaBytes writes at the start of a version 2 payload.
        /// DecryptFromBytes reads back the same count, so changing it makes data written earlier
        /// unreadable.
        /// </summary>
        private const int LUNGHEZZA_SALE = 16;
        /// <summary>
        /// PBKDF2 iteration count used by DerivaChiave. Encryption and decryption must use the same
        /// value, because the stored header does not record it.
        /// </summary>
        private const int ITERAZIONI_CHIAVE = 100000;

        // Variabile
        private Encoding enc;
        /// <summary>
        /// Working buffer: LoadFile fills it, each instance Cripta/Decripta method replaces it with
        /// its result, and the signature and hash methods read it.
        /// </summary>
        private byte[] dati;
        /// <summary>
        /// Password bytes used by the parameterless Cripta and Decripta; CriptaBytes and
        /// DecriptaBytes reject it unless it is 8 to 32 bytes long.
        /// </summary>
        private byte[] key;

        // Properties
        public byte[] Key { get { return key; } set { key = value; } }

        public byte[] Dati { get { return dati; } set { dati = value; } }

        // Costruttore
        public SecurityEnviroment()
            : this(null, (byte[])null, Encoding.UTF8)
        { }

        /// <summary>
        /// Turns the text password into bytes with the encoding passed in, so the same text under a
        /// different encoding gives a different key.
        /// </summary>
        public SecurityEnviroment(byte[] dati, string key, Encoding enc)
            : this(dati, enc.GetBytes(key), enc)
        { }

        /// <summary>
        /// Last file loaded, or saved with an explicit name; SaveFile() writes back to it and fails
        /// while it is still empty.
        /// </summary>
        private string filename = string.Empty;
        public SecurityEnviroment(byte[] dati, byte[] key, Encoding enc)
        {
            this.enc = enc;
            this.dati = dati;
            this.key = key;
        }

        /// <summary>
        /// Ritorna un stribng dai dati (se esistenti)
        /// </summary>
        public override string ToString()
        {
            string ret = string.Empty;

            // Decodes dati with the instance encoding; null or empty data gives an empty string
            // rather than an exception.
            if (dati != null && dati.Length > 0)
            {
                ret = enc.GetString(dati);
            }

            return ret;
        }

        /// <summary>
        /// Carica un file in memoria
        /// </summary>
        /// <param name="filename">Nome del file che si vuole aprire</param>
        public void LoadFile(string filename)
        {
            // Checked before reading so that a missing file gives the localized not-found message
            // with the file name filled in.
            if (!File.Exists(filename))
            {
                throw new ApplicationException(string.Format(Localizzazione.GetMessaggioError("ERR_FILE_NOT_FOUND"), filename));
            }

            dati = FileHelper.GetContenuto(filename);

            // Assigned only after the read returns, so a failed load keeps the previous name for
            // SaveFile().
            this.filename = filename;
        }

        /// <summary>
        /// Salva in un file il contenuto
        /// </summary>
        /// <param name="filename">Nome del file</param>
        public void SaveFile(string filename)
        {
            // Empty content is refused, so this method never writes a zero-byte file.
            if (dati == null || dati.Length == 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }

            if (filename == null || filename.Length == 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FILENAME_INVALIDO"));
            }

            FileHelper.SetContenuto(filename, dati);

            // From here on SaveFile() without arguments targets this file.
            this.filename = filename;
        }

        /// <summary>
        /// Salva il file nel filename di origine
        /// </summary>
        public void SaveFile()
        {
            if (dati == null || dati.Length == 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }

            // Same checks as the overload above, but the target name comes from the last LoadFile
            // or SaveFile(filename).
            if (filename == null || filename.Length == 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FILENAME_INVALIDO"));
            }

            FileHelper.SetContenuto(this.filename, dati);
        }

        /// <summary>
        /// Cripta basandosi sulla chiave precedentemente inserita
        /// </summary>
        public void Cripta()
        {
            // Replaces dati with the framed ciphertext. Calling it twice fails in EncryptToBytes,
            // because the buffer already starts with the marker.
            dati = CriptaBytes(key, dati);
        }

        /// <summary>
        /// Hybrid encryption: the key file must hold only a public RSA key; see
        /// CriptaBytesChiavePubblica for the output layout.
        /// </summary>
        public void CriptaConChiavePubblica(string pathnameKey)
        {
            dati = CriptaBytesChiavePubblica(dati, pathnameKey);
        }

        /// <summary>
        /// The certificate file supplies the public key; the password is used only to open the
        /// file.
        /// </summary>
        public void CriptaConCertificato(string pathCert, string pwdCert)
        {
            dati = CriptaBytesCertificato(dati, pathCert, pwdCert);
        }

        /// <summary>
        /// Looks the certificate up by its full subject string, first in the current-user store,
        /// then in the local-machine store.
        /// </summary>
        public void CriptaConCertificato(string soggetto)
        {
            dati = CriptaBytesCertificato(dati, soggetto);
        }

        /// <summary>
        /// Cripta ritornandoli i bytes criptati
        /// </summary>
        /// <param name="key">Chiave</param>
        /// <param name="arTesto">Array di bytes che compongono il testo da criptare</param>
        public byte[] Cripta(byte[] key, byte[] arTesto)
        {
            return CriptaBytes(key, arTesto);
        }

        /// <summary>
        /// Cripta ritornandoli i bytes criptati
        /// </summary>
        /// <param name="key">Chiave</param>
        /// <param name="arTesto">Array di bytes che compongono il testo da criptare</param>
        public byte[] Cripta(string key, byte[] arTesto)
        {
            // The password is encoded with the instance encoding before the 8-32 byte check, so
            // multi-byte characters count by bytes: with UTF-8, four 'è' already make 8 bytes.
            return CriptaBytes(this.enc.GetBytes(key), arTesto);
        }

        /// <summary>
        /// Cripta ritornandoli i bytes criptati
        /// </summary>
        /// <param name="key">Chiave</param>
        /// <param name="testo">Fa la codifica e poi cripta</param>
        public byte[] Cripta(string key, string testo)
        {
            return CriptaBytes(this.enc.GetBytes(key), this.enc.GetBytes(testo));
        }

        /// <summary>
        /// Decripta il contenuto basandosi sullae chiave precedentemente inserita
        /// </summary>
        public void Decripta()
        {
            // Needs the same password bytes used to encrypt; a wrong one surfaces as the localized
            // wrong-password error from DecryptFromBytes.
            dati = DecriptaBytes(key, dati);
        }

        /// <summary>
        /// Decripta un contenuto che ha utilizzato il metodo con chaive pubblica
        /// </summary>
        public void DecriptaConChiavePrivata(string pathnameKey, string pwdChiave)
        {
            // An empty or null password is passed on as null, which LeggiKey accepts only for key
            // files that are not themselves encrypted.
            dati = DecriptaBytesChiavePrivata(dati, pathnameKey, (pwdChiave != null && pwdChiave.Length > 0) ? this.enc.GetBytes(pwdChiave) : null);
        }

        public void DecriptaConCertificato(string pathCert, string pwdCert)
        {
            dati = DecriptaBytesCertificato(dati, pathCert, pwdCert);
        }

        public void DecriptaConCertificato(string soggetto)
        {
            dati = DecriptaBytesCertificato(dati, soggetto);
        }

        /// <summary>
        /// Decripta ritornandoli i bytes in chiaro
        /// </summary>
        /// <param name="key">Chiave</param>
        /// <param name="arTestoCriptato">Array di bytes che compongono il testo da decriptare</param>
        public byte[] Decripta(byte[] key, byte[] arTestoCriptato)
        {
            return DecriptaBytes(key, arTestoCriptato);
        }

        /// <summary>
        /// Decripta ritornandoli i bytes in chiaro
        /// </summary>
        /// <param name="key">Chiave</param>
        /// <param name="arTestoCriptato">Array di bytes che compongono il testo da decriptare</param>
        public byte[] Decripta(string key, byte[] arTestoCriptato)
        {
            return DecriptaBytes(this.enc.GetBytes(key), arTestoCriptato);
        }

        /// <summary>
        /// Decripta ritornando una stringa
        /// </summary>
        /// <param name="key">Chiave</param>
        /// <param name="arTestoCriptato">Array di bytes che compongono il testo da decriptare</param>
        public string DecriptaTesto(byte[] key, byte[] arTestoCriptato)
        {
            return this.enc.GetString(DecriptaBytes(key, arTestoCriptato));
        }

        /// <summary>
        /// Decripta ritornando una stringa
        /// </summary>
        /// <param name="key">Chiave</param>
        /// <param name="arTestoCriptato">Array di bytes che compongono il testo da decriptare</param>
        public string DecriptaTesto(string key, byte[] arTestoCriptato)
        {
            return this.enc.GetString(DecriptaBytes(this.enc.GetBytes(key), arTestoCriptato));
        }

        /// <summary>
        /// Calcola l'Hash del contenuto basandosi su SHA1 e restituisce un array di 20 elementi
        /// </summary>
        public byte[] GetHash()
        {
            byte[] hash = null;

            // An empty buffer gives null here instead of the exception CalcolaHash would throw;
            // otherwise the result is the 20-byte SHA-1 hash.
            if (dati != null && dati.Length > 0)
            {
                hash = CalcolaHash(dati);
            }
            return hash;
        }

        /// <summary>
        /// Verifica se il testo è criptato
        /// </summary>
        public bool IsCriptato()
        {
            bool ret = false;

            // Only looks for the marker at the start; it does not check the version, the length
            // field or whether decryption would succeed.
            if (dati != null && dati.Length > 0)
            {
                ret = IsCriptato(dati);
            }

            return ret;
        }

        /// <summary>
        /// Crea la firma del testo elettronico
        /// </summary>
        public string GetFirma(string pathnameKey, string pwdChiave)
        {
            string firma = string.Empty;

            if (dati != null && dati.Length > 0)
            {
                // Signs with SHA-256 and returns Base64 text; with no data the result stays an
                // empty string.
                firma = GetFirma(dati, pathnameKey, (pwdChiave != null && pwdChiave.Length > 0) ? this.enc.GetBytes(pwdChiave) : null);
            }

            return firma;
        }

        public string GetFirmaDaCertificato(string pathCertificato, string pwdCertificato)
        {
            string firma = string.Empty;

            if (dati != null && dati.Length > 0)
            {
                firma = GetFirmaCertificato(dati, pathCertificato, pwdCertificato);
            }

            return firma;
        }

        public string GetFirmaDaCertificato(string soggetto)
        {
            string firma = string.Empty;

            if (dati != null && dati.Length > 0)
            {
                firma = GetFirmaCertificato(dati, soggetto);
            }

            return firma;
        }

        public void SaveFirma(string filename, string pathnameKey, string pwdChiave)
        {
            // The signature is Base64 text, so writing it as ASCII loses nothing; nothing is
            // written when there was no data to sign.
            string firma = this.GetFirma(pathnameKey, pwdChiave);

            if (firma.Length > 0)
            {
                FileHelper.SetContenuto(filename, Encoding.ASCII.GetBytes(firma));
            }
        }

        public void SaveFirmaDaCertificato(string filename, string soggetto)
        {
            string firma = GetFirmaDaCertificato(soggetto);
            if (firma.Length > 0)
            {
                FileHelper.SetContenuto(filename, Encoding.ASCII.GetBytes(firma));
            }
        }

        public void SaveFirmaDaCertificato(string filename, string pathCertificato, string pwdCertificato)
        {
            string firma = GetFirmaDaCertificato(pathCertificato, pwdCertificato);
            if (firma.Length > 0)
            {
                FileHelper.SetContenuto(filename, Encoding.ASCII.GetBytes(firma));
            }
        }

        /// <summary>
        /// Verifica la firma con dei bytes di testo
        /// </summary>
        public bool VerificaFirma(string firma, string pathnameKey)
        {
            bool verificaFirma = false;

            if (dati != null && dati.Length > 0)
            {
                // Verifies dati against a Base64 signature using a public-only RSA key file; with
                // no data the result is false, not an exception.
                verificaFirma = VerificaFirma(dati, firma, pathnameKey);
            }

            return verificaFirma;
        }

        public bool VerificaFirmaDaFile(string filename, string pathnameKey)
        {
            bool verificaFirma = false;

            if (dati != null && dati.Length > 0)
            {
                // The signature file is read as ASCII, matching how SaveFirma writes it.
                string firma = Encoding.ASCII.GetString(FileHelper.GetContenuto(filename));

                verificaFirma = VerificaFirma(dati, firma, pathnameKey);
            }

            return verificaFirma;
        }

        public bool VerificaFirmaDaCertificato(string firma, string pathCertificato, string pwdCertificato)
        {
            bool verificaFirma = false;

            if (dati != null && dati.Length > 0)
            {
                verificaFirma = VerificaFirmaCertificato(dati, firma, pathCertificato, pwdCertificato);
            }

            return verificaFirma;
        }

        public bool VerificaFirmaDaCertificato(string firma, string soggetto)
        {
            bool verificaFirma = false;

            if (dati != null && dati.Length > 0)
            {
                verificaFirma = VerificaFirmaCertificato(dati, firma, soggetto);
            }

            return verificaFirma;
        }

        public bool VerificaFirmaCertificatoDaFile(string filename, string pathCertificato, string pwdCertificato)
        {
            bool verificaFirma = false;

            if (dati != null && dati.Length > 0)
            {
                string firma = Encoding.ASCII.GetString(FileHelper.GetContenuto(filename));

                verificaFirma = VerificaFirmaCertificato(dati, firma, pathCertificato, pwdCertificato);
            }

            return verificaFirma;
        }

        public bool VerificaFirmaCertificatoDaFile(string filename, string soggetto)
        {
            bool verificaFirma = false;

            if (dati != null && dati.Length > 0)
            {
                string firma = Encoding.ASCII.GetString(FileHelper.GetContenuto(filename));

                verificaFirma = VerificaFirmaCertificato(dati, firma, soggetto);
            }

            return verificaFirma;
        }

        #region Metodi statici

        /// <summary>
        /// Decripta con chiave privata (ossia un contenuto criptato con la chiave pubblica)
        /// </summary>
        public static byte[] DecriptaBytesChiavePrivata(byte[] arTestoCriptato, string pathnameKey, byte[] pwdChiave)
        {
            byte[] arRet = null;

            // The key is read (and, if its file is encrypted, decrypted with pwdChiave) before the
            // input is examined, so key-file errors are reported first.
            string k = LeggiKey(pathnameKey, pwdChiave);

            if (!IsCriptato(arTestoCriptato))
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FILE_NON_CRIPTATO"));
            }

            int versione = 0;
            int lx = 0;
            bool extraBytes = false;
            int countExtra = 0;

            // Splits the frame: cripto receives the payload of the recorded length, and countExtra
            // counts the trailing bytes, which in hybrid output are the RSA-encrypted password.
            byte[] cripto = RemoveHeaderCripto(arTestoCriptato, out versione, out lx, out extraBytes, out countExtra);
            // Without trailing bytes the input is plain password-encrypted data, not hybrid
            // output.
            if (!extraBytes)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FILE_NON_CRIPTATO_CON_CHIAVE_PUBBLICA"));
            }

            byte[] keyCriptata = new byte[countExtra];
            // The encrypted password sits at the very end of the input; with a 2048-bit key it is
            // the last 256 bytes.
            Buffer.BlockCopy(arTestoCriptato, arTestoCriptato.Length - countExtra, keyCriptata, 0, keyCriptata.Length);

            // Re-frames the symmetric part with its original version, so DecriptaBytes sees an
            // ordinary password-encrypted buffer with no extra bytes.
            cripto = AddHeaderCripto(cripto, versione);

            using (RSACryptoServiceProvider csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(k);
                // A public-only key cannot decrypt, so it is rejected with a private-key message.
                if (csp.PublicOnly)
                {
                    throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_KEY_PRIVATE_ERROR"));
                }

                try
                {
                    // false selects PKCS#1 v1.5 padding, matching the Encrypt call in
                    // CriptaBytesChiavePubblica. Any failure here, such as a non-matching key, is
                    // reported as a wrong password.
                    arRet = csp.Decrypt(keyCriptata, false);
                }
                catch
                {
                    throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_PASSWORD_ERRATA"));
                }
            }

            // The recovered bytes are the random 16-character password, which then decrypts the
            // payload.
            arRet = DecriptaBytes(arRet, cripto);

            return arRet;
        }

        public static byte[] DecriptaBytesCertificato(byte[] arTestoCriptato, string pathCert, string pwdCert)
        {
            X509Certificate2 cer = LeggiCertificato(pathCert, pwdCert);

            return DecriptaBytesCertificato(arTestoCriptato, cer);
        }

        public static byte[] DecriptaBytesCertificato(byte[] arTestoCriptato, string soggetto)
        {
            X509Certificate2 cer = GetCertificatoDaStore(soggetto);
            if (cer == null)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_NOT_FOUND"));
            }

            return DecriptaBytesCertificato(arTestoCriptato, cer);
        }

        /// <summary>
        /// Cripta utilizzando una chiave RSA pubblica
        /// </summary>
        public static byte[] CriptaBytesChiavePubblica(byte[] arTesto, string pathnameKey)
        {
            // The key is read without a password, so an encrypted key file fails here.
            string k = LeggiKey(pathnameKey, null);

            byte[] keyRSACriptata = null;
            // A fresh 16-character password for each call. Its characters are all ASCII, so it is
            // 16 bytes long and passes the 8-32 byte check in CriptaBytes.
            byte[] keyStringa = Encoding.UTF8.GetBytes(GetRandomPassword(16));

            using (RSACryptoServiceProvider csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(k);
                // Only a public key is accepted here, even though a full key pair could also
                // encrypt.
                if (!csp.PublicOnly)
                {
                    throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_KEY_PUBLIC_ERROR"));
                }
                // PKCS#1 v1.5 takes 11 bytes of padding: a 2048-bit key allows 256 - 11 = 245
                // bytes, far above the 16 needed, and only a key smaller than 216 bits would fail
                // this check.
                int maxSize = (csp.KeySize / 8) - 11;
                if (keyStringa.Length > maxSize)
                {
                    throw new ApplicationException(string.Format(Localizzazione.GetMessaggioError("ERR_KEY_PUBLIC_MAX_SIZE"), maxSize));
                }

                // The RSA block is as long as the key modulus, 256 bytes for a 2048-bit key,
                // whatever the size of the 16-byte input.
                keyRSACriptata = csp.Encrypt(keyStringa, false);
            }

            // The same random password encrypts the data symmetrically, producing a complete
            // framed version 2 buffer.
            byte[] textCrypter = CriptaBytes(keyStringa, arTesto);

            // Assemblaggio d'ell'array da restituire
            byte[] array = new byte[keyRSACriptata.Length + textCrypter.Length];

            // Layout: framed ciphertext first, RSA block last; the frame's length field lets
            // RemoveHeaderCripto find where the RSA block starts. Example: 20 plaintext bytes give
            // 15 + 16 + 32 = 63 framed bytes, and a 2048-bit key adds 256, for 319 in total.
            Buffer.BlockCopy(textCrypter, 0, array, 0, textCrypter.Length);
            Buffer.BlockCopy(keyRSACriptata, 0, array, textCrypter.Length, keyRSACriptata.Length);

            return array;
        }

        public static byte[] CriptaBytesCertificato(byte[] arTesto, string pathCert, string pwdCert)
        {
            X509Certificate2 cer = LeggiCertificato(pathCert, pwdCert);

            return CriptaBytesCertificato(arTesto, cer);
        }

        public static byte[] CriptaBytesCertificato(byte[] arTesto, string soggetto)
        {
            X509Certificate2 cer = GetCertificatoDaStore(soggetto);
            if (cer == null)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_NOT_FOUND"));
            }

            return CriptaBytesCertificato(arTesto, cer);
        }

        public static void CreaKeysAsimmetriche(string cartella)
        {
            CreaKeysAsimmetriche(cartella, null);
        }

        public static void CreaKeysAsimmetriche(string cartella, byte[] pwdKeyPrivate)
        {
            string keyPrivate = string.Empty;
            string keyPublic = string.Empty;
            // The target folder must already exist; it is not created here.
            if (cartella == null || cartella.Length == 0 || !Directory.Exists(cartella))
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_INVALID_DIR"));
            }
            // Fixed file names inside the folder; LeggiKey later reads whichever of the two is
            // passed to it.
            string filenamePrivate = Path.Combine(cartella, "privateKey.txt");
            string filenamePublic = Path.Combine(cartella, "publicKey.txt");
            // Refuses if either file exists, so an existing pair is never partly overwritten.
            if (File.Exists(filenamePrivate) || File.Exists(filenamePublic))
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_KEY_EXISTS"));
            }

            // A new 2048-bit pair. ToXmlString(true) includes the private parameters;
            // ToXmlString(false) includes only modulus and exponent.
            using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(2048))
            {
                keyPrivate = rsaProvider.ToXmlString(true);
                keyPublic = rsaProvider.ToXmlString(false);
            }

            // Public key
            keyPublic = Convert.ToBase64String(Encoding.UTF8.GetBytes(keyPublic));
            // The public key file holds Base64 of the XML text stored as ASCII, which is the form
            // LeggiKey decodes when no marker is present.
            FileHelper.SetContenuto(filenamePublic, Encoding.ASCII.GetBytes(keyPublic));

            // Private key
            if (pwdKeyPrivate == null || pwdKeyPrivate.Length == 0)
            {
                // Without a password the private key is stored in the same Base64 form as the
                // public one.
                keyPrivate = Convert.ToBase64String(Encoding.UTF8.GetBytes(keyPrivate));
                FileHelper.SetContenuto(filenamePrivate, Encoding.ASCII.GetBytes(keyPrivate));
            }
            else
            {
                // With a password the XML goes through CriptaBytes, so the file starts with the
                // marker and LeggiKey will require the password. That password must be 8 to 32
                // bytes, as CriptaBytes enforces.
                byte[] crypter = CriptaBytes(pwdKeyPrivate, Encoding.UTF8.GetBytes(keyPrivate));
                FileHelper.SetContenuto(filenamePrivate, crypter);
            }
        }

        /// <summary>
        /// Cripta un contenuto ritornando un array di bytes
        /// </summary>
        /// <param name="key">Chiave di criptazione</param>
        /// <param name="arTesto">Testo in chiaro come array di Bytes</param>
        public static byte[] CriptaBytes(byte[] key, byte[] arTesto)
        {
            if (key == null || key.Length == 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_PASSWORD_INVALIDA"));
            }

            if (arTesto == null || arTesto.Length == 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }

            // The limit applies to the password bytes, not to the derived key: any length from 8
            // to 32 goes through PBKDF2 to a 32-byte key.
            if (key.Length < 8 || key.Length > 32)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_LUNG_PASSWORD_INVALIDA"));
            }

            // A new random salt for each call makes two encryptions of the same text with the same
            // password differ.
            byte[] sale = new byte[LUNGHEZZA_SALE];
            using (RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider())
            {
                rnd.GetBytes(sale);
            }
            byte[] chiave;
            byte[] IV;
            // Derives a 32-byte key and a 16-byte IV from password and salt; the IV is therefore
            // fixed by the salt rather than drawn separately.
            DerivaChiave(key, sale, out chiave, out IV);

            // The salt is passed along so it is written in clear ahead of the ciphertext, where
            // DecryptFromBytes reads it back.
            return EncryptToBytes(arTesto, chiave, IV, sale);
        }

        /// <summary>
        /// Decripta un contenuto ritornando un array di bytes
        /// </summary>
        /// <param name="key">Chiave in array di bytes</param>
        /// <param name="arTestoCriptato">Testo criptato come array di Bytes</param>
        public static byte[] DecriptaBytes(byte[] key, byte[] arTestoCriptato)
        {
            if (key == null || key.Length == 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_PASSWORD_INVALIDA"));
            }

            if (arTestoCriptato == null || arTestoCriptato.Length == 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }

            // Same range as in CriptaBytes; it also keeps Merge within the 32-byte key buffer for
            // version 1 data.
            if (key.Length < 8 || key.Length > 32)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_LUNG_PASSWORD_INVALIDA"));
            }

            // The version stored in the frame decides how the key is derived, so this one entry
            // point reads both versions.
            return DecryptFromBytes(arTestoCriptato, key);
        }

        /// <summary>
        /// Calcola l'Hash SHA1 dell'array passato come parametro e ritorna una array poi di lunghezza uguale al parametro lx
        /// </summary>
        /// <param name="arTesto">Testo di cui bisogna fare l'Hash</param>
        /// <param name="lx">Lunghezza dell'Array da ritornare</param>
        public static byte[] CalcolaHash(byte[] arTesto, int lx)
        {
            // SHA-1 gives 20 bytes, which are repeated cyclically to fill lx bytes.
            byte[] hash = CalcolaHash(arTesto);

            byte[] hResult = new byte[lx];

            int idxHash = 0;
            // riempio il byte che ritornerò
            for (int i = 0; i < lx; i++)
            {
                // Example with lx 32: result bytes 0-19 are the hash and bytes 20-31 repeat hash
                // bytes 0-11; with lx 16 only the first 16 hash bytes are used.
                hResult[i] = hash[idxHash++];
                if (idxHash >= hash.Length)
                {
                    idxHash = 0;
                }
            }

            return hResult;
        }

        /// <summary>
        /// Calcola l'hash del testo passato come parametro
        /// </summary>
        public static byte[] CalcolaHash(byte[] arTesto)
        {
            byte[] hash = null;

            // Empty input is rejected, so this never returns the hash of zero bytes.
            if (arTesto == null || arTesto.Length <= 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }

            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                hash = sha1.ComputeHash(arTesto);
            }

            return hash;
        }

        /// <summary>
        /// Ritorna una password randomica
        /// </summary>
        /// <param name="lx">Lunghezza della password (minimo 8 e massimo 32)</param>
        public static string GetRandomPassword(int lx)
        {
            string pwd = string.Empty;
            int extract = 0;

            // Same 8-32 range as the password check in CriptaBytes, so every result can be used as
            // a password there.
            if (lx < 8 || lx > 32)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_LUNG_PASSWORD_INVALIDA"));
            }

            int mx = CHAR_PASSWORD_RANDOM.Length;

            using (RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < lx; i++)
                {
                    rnd.GetBytes(buffer);
                    // Four random bytes read as an unsigned number and reduced modulo the
                    // 72-character alphabet; for example 1000 % 72 = 64, which selects the fifth
                    // symbol, '?'.
                    extract = (int)(BitConverter.ToUInt32(buffer, 0) % (uint)mx);
                    pwd += CHAR_PASSWORD_RANDOM[extract];
                }
            }

            return pwd;
        }

        /// <summary>
        /// Ritorna la stinga di Base64 di una firma elettronica costituita da una chiave RSA privata
        /// </summary>
        public static string GetFirma(byte[] arTesto, string pathnameKey, byte[] pwdChiave)
        {
            string firma = string.Empty;

            if (arTesto == null || arTesto.Length <= 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }

            // The key may come from an encrypted file, in which case pwdChiave must be its
            // password.
            string k = LeggiKey(pathnameKey, pwdChiave);

            using (RSACryptoServiceProvider csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(k);
                // Signing needs the private parameters, so a public-only key file is rejected.
                if (csp.PublicOnly)
                {
                    throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_KEY_PRIVATE_ERROR_SIGNATURE"));
                }

                // SignData hashes with SHA-256 and signs with PKCS#1 v1.5 padding; this Base64
                // text is what SaveFirma writes and VerificaFirma reads.
                firma = Convert.ToBase64String(csp.SignData(arTesto, CryptoConfig.MapNameToOID("SHA256")));
            }

            return firma;
        }

        public static string GetFirmaCertificato(byte[] arTesto, string pathCert, string pwdCert)
        {
            X509Certificate2 cer = LeggiCertificato(pathCert, pwdCert);

            return GetFirma(arTesto, cer);
        }

        public static string GetFirmaCertificato(byte[] arTesto, string soggetto)
        {
            X509Certificate2 cer = GetCertificatoDaStore(soggetto);

            return GetFirma(arTesto, cer);
        }

        public static bool VerificaFirmaCertificato(byte[] arTesto, string firma, string pathCert, string pwdCert)
        {
            X509Certificate2 cer = LeggiCertificato(pathCert, pwdCert);

            return VerificaFirma(arTesto, firma, cer);
        }

        public static bool VerificaFirmaCertificato(byte[] arTesto, string firma, string soggetto)
        {
            X509Certificate2 cer = GetCertificatoDaStore(soggetto);

            return VerificaFirma(arTesto, firma, cer);
        }

        /// <summary>
        /// Verifica la firma
        /// </summary>
        public static bool VerificaFirma(byte[] arTesto, string firma, string pathnameKey)
        {
            bool verificaFirma = false;

            if (arTesto == null || arTesto.Length <= 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }

            if (firma == null || firma.Length <= 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FIRMA_INVALIDA"));
            }

            byte[] firmaConvertita = null;
            try
            {
                // Malformed Base64 is reported as a format error rather than as a failed
                // verification.
                firmaConvertita = Convert.FromBase64String(firma);
            }
            catch
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FORMATO_FIRMA"));
            }

            // The key is read without a password, so only an unencrypted key file works here.
            string k = LeggiKey(pathnameKey, null);

            using (RSACryptoServiceProvider csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(k);
                // Requires a public-only key, so the private key file is refused here even though
                // it contains the public part.
                if (!csp.PublicOnly)
                {
                    throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_KEY_PUBLIC_ERROR_SIGNATURE"));
                }

                // Only SHA-256 is tried here, unlike the certificate variant, which also accepts
                // SHA-1 signatures.
                verificaFirma = csp.VerifyData(arTesto, CryptoConfig.MapNameToOID("SHA256"), firmaConvertita);
            }

            return verificaFirma;
        }

        public static List<string> GetSoggettiCertificati()
        {
            List<string> ret = new List<string>();

            // Current-user subjects come first; the shared list makes the machine pass skip
            // subjects already collected.
            ret = GetSoggettiCertificati(ret, StoreLocation.CurrentUser);
            ret = GetSoggettiCertificati(ret, StoreLocation.LocalMachine);

            return ret;
        }

        #endregion

        #region Metodi privati statici

        private static X509Certificate2 LeggiCertificato(string pathname, string pwd)
        {
            X509Certificate2 ret = null;

            // A missing file gets its own message; any failure opening an existing file, including
            // a wrong password, becomes the password error below.
            if (!File.Exists(pathname))
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_NOT_EXISTS"));
            }

            X509Certificate tmp = null;
            try
            {
                if (pwd != null && pwd.Length > 0)
                {
                    // With a password the file is opened as a password-protected container such as
                    // PFX; without one, as a plain certificate file.
                    tmp = new X509Certificate(pathname, pwd);
                }
                else
                {
                    tmp = new X509Certificate(pathname);
                }
            }
            catch
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_PASSWORD_CERTIFICATO"));
            }


            // Converted to X509Certificate2 so that callers can reach PublicKey and PrivateKey.
            ret = new X509Certificate2(tmp);

            return ret;
        }

        private static string LeggiKey(string pathname, byte[] pwd)
        {
            string keyXML = string.Empty;
            bool isCrypted = false;

            if (!File.Exists(pathname))
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_KEY_NOT_EXISTS"));
            }

            byte[] contenuto = FileHelper.GetContenuto(pathname);

            // The marker decides the file format: without it the content is ASCII Base64 of the
            // key XML, with it the content is CriptaBytes output holding the XML.
            isCrypted = IsCriptato(contenuto);
            if (!isCrypted)
            {
                try
                {
                    string tmp = Encoding.ASCII.GetString(contenuto);
                    // Any decoding failure, such as text that is not Base64, becomes the
                    // key-format error.
                    keyXML = Encoding.UTF8.GetString(Convert.FromBase64String(tmp));
                }
                catch
                {
                    throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FORMATO_KEY"));
                }

            }
            else
            {
                // An encrypted key file without a password stops here instead of failing inside
                // DecriptaBytes.
                if (pwd == null || pwd.Length == 0)
                {
                    throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_KEY_CRIPTATA"));
                }
                // A wrong password raises the wrong-password error from DecryptFromBytes; the XML
                // itself is only parsed later, by FromXmlString in the callers.
                byte[] tmp = DecriptaBytes(pwd, contenuto);
                keyXML = Encoding.UTF8.GetString(tmp);
            }

            return keyXML;
        }

        /// <summary>
        /// Verifica se un array di bytes contiene l'HEADER standard di un testo criptato
        /// </summary>
        private static bool IsCriptato(byte[] arDati)
        {
            bool ret = false;
            // head first holds the 7 marker bytes, then is overwritten with the first 7 bytes of
            // the input and compared as text.
            byte[] head = Encoding.UTF8.GetBytes(HEADER_CRIPTO);
            int lx = head.Length;

            // Requires strictly more bytes than the marker, so an input made of the marker alone
            // does not count as encrypted.
            if (arDati.Length > lx)
            {
                // In questo caso posso copiare con sicurezza LX bytes dall'origine
                Buffer.BlockCopy(arDati, 0, head, 0, lx);

                string headString = Encoding.UTF8.GetString(head);
                if (headString == HEADER_CRIPTO)
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Metodo che effettivamente cripta un array di bytes in chiaro
        /// </summary>
        /// <param name="arTesto">Array di byte conenente il testo in chiaro</param>
        /// <param name="Key">Chiave di cripatzione in bytes</param>
        /// <param name="sale">Sale da cui è ricavata la chiave, scritto in testa al contenuto criptato</param>
        /// <returns>Aray di byte criptato</returns>
        private static byte[] EncryptToBytes(byte[] arTesto, byte[] Key, byte[] IV, byte[] sale)
        {
            byte[] encrypted;

            // Check arguments.
            if (arTesto == null || arTesto.Length <= 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException(Localizzazione.GetMessaggioError("ERR_KEY_INVALIDA"));
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException(Localizzazione.GetMessaggioError("ERR_IV_INVALIDO"));


            // Refuses input that already starts with the marker. This blocks double encryption,
            // and also any plaintext that begins with those 7 bytes followed by more data.
            if (IsCriptato(arTesto))
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FILE_GIA_CRIPTATO"));
            }

            // Create an Rijndael object
            // with the specified key and IV.
            using (Rijndael rijAlg = Rijndael.Create())
            {
                // With a 32-byte key and Rijndael's default 128-bit block, this is AES-256 in the
                // default CBC mode with PKCS7 padding.
                rijAlg.Key = Key;
                rijAlg.IV = IV;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The salt is written before the CryptoStream is attached, so it stays
                    // unencrypted at the start of the payload.
                    msEncrypt.Write(sale, 0, sale.Length);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(arTesto, 0, arTesto.Length);
                        csEncrypt.Flush();
                    }
                    // ToArray runs after the CryptoStream has been disposed, which writes the
                    // final padded block; reading earlier would lose that block.
                    // MemoryStream.ToArray still works after the dispose has closed the stream.
                    encrypted = msEncrypt.ToArray();
                }
            }

            // Aggiungo l'header
            encrypted = AddHeaderCripto(encrypted);


            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// Aggiunge l'HEADER standard del testo criptato
        /// </summary>
        private static byte[] AddHeaderCripto(byte[] encrypted, int versione = HEADER_CRIPTO_VERSIONE)
        {
            // lx is the payload length (salt plus ciphertext), not the plaintext length; for 20
            // plaintext bytes it is 16 + 32 = 48.
            int lx = encrypted.Length;

            // Version and length are 4-byte integers in the machine's byte order, as BitConverter
            // produces them.
            byte[] verBytes = BitConverter.GetBytes(versione);
            byte[] lxBytes = BitConverter.GetBytes(lx);

            byte[] header = Encoding.UTF8.GetBytes(HEADER_CRIPTO);

            byte[] risultato = new byte[header.Length + encrypted.Length + verBytes.Length + lxBytes.Length];

            Buffer.BlockCopy(header, 0, risultato, 0, header.Length);
            Buffer.BlockCopy(verBytes, 0, risultato, header.Length, verBytes.Length);
            Buffer.BlockCopy(lxBytes, 0, risultato, header.Length + verBytes.Length, lxBytes.Length);
            // Layout: marker at offset 0, version at 7, length at 11, payload from 15.
            Buffer.BlockCopy(encrypted, 0, risultato, header.Length + lxBytes.Length + verBytes.Length, encrypted.Length);

            return risultato;
        }

        /// <summary>
        /// Rimuove l'header dal parametro. In output fornisce la versione, la lunghezza del testo in chiaro ed eventuali altri Bytes raccolti in fondo all'array
        /// </summary>
        private static byte[] RemoveHeaderCripto(byte[] encrypted, out int vers, out int lx, out bool extraBytes, out int countExtra)
        {
            int versione = 0;
            int lunghezza = 0;

            extraBytes = false;
            countExtra = 0;

            // These arrays serve only as 4-byte buffers sized by BitConverter; their initial
            // contents are overwritten below.
            byte[] verBytes = BitConverter.GetBytes(versione);
            byte[] lxBytes = BitConverter.GetBytes(lunghezza);

            byte[] header = Encoding.UTF8.GetBytes(HEADER_CRIPTO);

            // Reads fixed offsets 7 and 11 after the marker; the callers check the marker with
            // IsCriptato before calling.
            Buffer.BlockCopy(encrypted, header.Length, verBytes, 0, verBytes.Length);
            Buffer.BlockCopy(encrypted, header.Length + verBytes.Length, lxBytes, 0, lxBytes.Length);

            vers = BitConverter.ToInt32(verBytes, 0);
            // Versions newer than HEADER_CRIPTO_VERSIONE are refused; older ones, including 1,
            // pass through to the caller.
            if (vers > HEADER_CRIPTO_VERSIONE)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_VERSION"));
            }

            lx = BitConverter.ToInt32(lxBytes, 0);
            // Anything past the recorded length counts as extra. Example: a 319-byte input with
            // length 48 leaves 319 - 15 - 48 = 256 extra bytes.
            if ((encrypted.Length - header.Length - verBytes.Length - lxBytes.Length) > lx)
            {
                countExtra = encrypted.Length - header.Length - verBytes.Length - lxBytes.Length - lx;
                extraBytes = true;
            }

            byte[] contenuto = new byte[lx];

            // Only the payload of the recorded length is returned; callers cut the extra bytes
            // from the end of the original input themselves.
            Buffer.BlockCopy(encrypted, header.Length + verBytes.Length + lxBytes.Length, contenuto, 0, contenuto.Length);

            return contenuto;
        }

        /// <summary>
        /// Metodo che effettivamente decripta un array di bytes criptati
        /// </summary>
        /// <param name="arTestoCriptato">Array di bytes contenenti il testo criptato</param>
        /// <param name="key">Password di decriptazione in array di bytes</param>
        /// <returns>Array di bytes contenenti il testo aintro</returns>
        private static byte[] DecryptFromBytes(byte[] arTestoCriptato, byte[] key)
        {
            // Declare the array used to hold
            // the decrypted text.
            byte[] decryptedArray = null;
            int decryptedByteCount = 0;

            // Check arguments.
            if (arTestoCriptato == null || arTestoCriptato.Length <= 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }
            if (key == null || key.Length <= 0)
                throw new ArgumentNullException(Localizzazione.GetMessaggioError("ERR_KEY_INVALIDA"));

            if (!IsCriptato(arTestoCriptato))
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FILE_NON_CRIPTATO"));
            }

            // Rimuovo l'header
            int versione = 0;
            int lx = 0;
            int countExtra = 0;
            bool extraBytes = false;

            arTestoCriptato = RemoveHeaderCripto(arTestoCriptato, out versione, out lx, out extraBytes, out countExtra);
            // Password-encrypted data must have no trailing bytes, so hybrid output passed here
            // directly is rejected as a size error.
            if (extraBytes)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_SIZE_FILE"));
            }

            byte[] chiave;
            byte[] IV;
            int inizio = 0;
            // Version 1 data has no salt: key and IV come from the password alone.
            if (versione < 2)
            {
                // 32 bytes of cyclic SHA-1 hash with the password copied over the start. For a
                // 10-byte password the key is the password, then hash bytes 10-19, then hash bytes
                // 0-11.
                chiave = Merge(CalcolaHash(key, 32), key); // 32
                // The IV is the first 16 bytes of the same SHA-1 hash of the password.
                IV = CalcolaHash(key, 16); // 16
            }
            else
            {
                // Version 2 reads the salt from the start of the payload and skips it through
                // inizio when building the stream.
                byte[] sale = new byte[LUNGHEZZA_SALE];
                Buffer.BlockCopy(arTestoCriptato, 0, sale, 0, sale.Length);
                DerivaChiave(key, sale, out chiave, out IV);
                inizio = sale.Length;
            }

            // Create an Rijndael object
            // with the specified key and IV.

            using (Rijndael rijAlg = Rijndael.Create())
            {
                rijAlg.Key = chiave;
                rijAlg.IV = IV;

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for decryption.
                try
                {
                    // The stream covers only the ciphertext that follows the salt.
                    using (MemoryStream msDecrypt = new MemoryStream(arTestoCriptato, inizio, arTestoCriptato.Length - inizio))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            // Sized to the ciphertext length, which bounds the plaintext because
                            // PKCS7 padding only adds bytes.
                            decryptedArray = new byte[arTestoCriptato.Length];
                            decryptedByteCount = csDecrypt.Read(decryptedArray, 0, decryptedArray.Length);
                        }
                    }
                }
                catch
                {
                    // Any failure during decryption, such as invalid padding from a non-matching
                    // password, is reported as a wrong password.
                    throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_PASSWORD_ERRATA"));
                }
            }

            byte[] risultato = null;

            // Zero decrypted bytes give null rather than an empty array.
            if (decryptedByteCount > 0)
            {
                risultato = new byte[decryptedByteCount];
                Buffer.BlockCopy(decryptedArray, 0, risultato, 0, decryptedByteCount);
            }

            return (risultato);
        }

        /// <summary>
        /// Ricava dalla password e dal sale la chiave (32 bytes) e l'IV (16 bytes)
        /// </summary>
        private static void DerivaChiave(byte[] key, byte[] sale, out byte[] chiave, out byte[] IV)
        {
            // PBKDF2 with HMAC-SHA256 and the fixed iteration count. Successive GetBytes calls
            // continue the same output, so the IV is bytes 32-47 of it, and swapping the two calls
            // would change both values.
            using (Rfc2898DeriveBytes derivazione = new Rfc2898DeriveBytes(key, sale, ITERAZIONI_CHIAVE, HashAlgorithmName.SHA256))
            {
                chiave = derivazione.GetBytes(32);
                IV = derivazione.GetBytes(16);
            }
        }

        private static byte[] Merge(byte[] hash, byte[] key)
        {
            // Overwrites the start of hash in place with key and returns the same array; key must
            // not be longer than hash, which the 8-32 byte check ensures for the 32-byte buffer.
            for (int j = 0; j < key.Length; ++j)
            {
                hash[j] = key[j];
            }
            return hash;
        }

        /// <summary>
        /// Decripta il tetso codificate utilizzando un certificato
        /// </summary>
        private static byte[] DecriptaBytesCertificato(byte[] arTestoCriptato, X509Certificate2 cer)
        {
            byte[] contenuto = null;

            if (!IsCriptato(arTestoCriptato))
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FILE_NON_CRIPTATO"));
            }

            int versione = 0;
            int lx = 0;
            bool extraBytes = false;
            int countExtra = 0;

            // Same unwrapping as DecriptaBytesChiavePrivata: the symmetric frame first, then the
            // RSA-encrypted password as the trailing extra bytes.
            byte[] cripto = RemoveHeaderCripto(arTestoCriptato, out versione, out lx, out extraBytes, out countExtra);
            if (!extraBytes)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FILE_NON_CRIPTATO_CON_CHIAVE_PUBBLICA"));
            }

            byte[] keyCriptata = new byte[countExtra];
            Buffer.BlockCopy(arTestoCriptato, arTestoCriptato.Length - countExtra, keyCriptata, 0, keyCriptata.Length);

            // Restores a frame with no extra bytes around the symmetric part, as DecryptFromBytes
            // requires.
            cripto = AddHeaderCripto(cripto, versione);


            // A certificate loaded without its private key, for example from a plain certificate
            // file, cannot decrypt.
            if (cer.PrivateKey == null)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_SENZA_CHIAVE_PRIVATA"));
            }

            RSACryptoServiceProvider csp = null;
            try
            {
                // Only keys exposed as RSACryptoServiceProvider are handled; other key types fail
                // the cast and are reported as unsupported.
                csp = (RSACryptoServiceProvider)cer.PrivateKey;
            }
            catch
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_NON_SUPPORTATO"));
            }

            try
            {
                // PKCS#1 v1.5 decryption of the random password, matching the Encrypt call in
                // CriptaBytesCertificato.
                contenuto = csp.Decrypt(keyCriptata, false);
            }
            catch
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_PASSWORD_ERRATA"));
            }

            // Il secondo passaggio
            contenuto = DecriptaBytes(contenuto, cripto);

            return contenuto;
        }

        /// <summary>
        /// Crea la firma di un testo utilizzando un certificato
        /// </summary>
        private static string GetFirma(byte[] arTesto, X509Certificate2 cer)
        {
            string firma = string.Empty;

            // Utilizzo il certificato per firmare i dati
            if (cer.PrivateKey == null)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_SENZA_CHIAVE_PRIVATA"));
            }

            RSACryptoServiceProvider csp = null;
            try
            {
                // Same restriction as in decryption: the private key must be an
                // RSACryptoServiceProvider.
                csp = (RSACryptoServiceProvider)cer.PrivateKey;
            }
            catch
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_NON_SUPPORTATO"));
            }

            // Same signature format as the key-file GetFirma: Base64 of an SHA-256 PKCS#1 v1.5
            // signature.
            firma = Convert.ToBase64String(csp.SignData(arTesto, CryptoConfig.MapNameToOID("SHA256")));

            return firma;
        }

        /// <summary>
        /// Verifica una firma con il certificxato che ha fatto la firma
        /// </summary>
        private static bool VerificaFirma(byte[] arTesto, string firma, X509Certificate2 cer)
        {
            bool verificaFirma = false;

            if (arTesto == null || arTesto.Length <= 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_TESTO_INVALIDO"));
            }

            if (firma == null || firma.Length <= 0)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FIRMA_INVALIDA"));
            }

            byte[] firmaConvertita = null;
            try
            {
                firmaConvertita = Convert.FromBase64String(firma);
            }
            catch
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_FORMATO_FIRMA"));
            }


            RSACryptoServiceProvider csp = null;
            try
            {
                // Uses the certificate's public key, so a certificate without a private key is
                // enough to verify.
                csp = (RSACryptoServiceProvider)cer.PublicKey.Key;
            }
            catch
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_NON_SUPPORTATO"));
            }

            // Le firme fatte in SHA1 prima del passaggio a SHA256 restano verificabili
            verificaFirma = csp.VerifyData(arTesto, CryptoConfig.MapNameToOID("SHA256"), firmaConvertita)
                || csp.VerifyData(arTesto, CryptoConfig.MapNameToOID("SHA1"), firmaConvertita);

            return verificaFirma;
        }

        /// <summary>
        /// Cripta un testo con un certificato
        /// </summary>
        private static byte[] CriptaBytesCertificato(byte[] arTesto, X509Certificate2 cer)
        {
            byte[] keyRSACriptata = null;

            // Same scheme as CriptaBytesChiavePubblica, with the public key taken from the
            // certificate instead of an XML key file.
            byte[] keyStringa = Encoding.UTF8.GetBytes(GetRandomPassword(16));

            RSACryptoServiceProvider csp = null;
            try
            {
                csp = (RSACryptoServiceProvider)cer.PublicKey.Key;
            }
            catch
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_NON_SUPPORTATO"));
            }

            // false selects PKCS#1 v1.5 padding, which DecriptaBytesCertificato expects when it
            // recovers the password.
            keyRSACriptata = csp.Encrypt(keyStringa, false);

            byte[] textCrypter = CriptaBytes(keyStringa, arTesto);

            // Assemblaggio d'ell'array da restituire
            byte[] array = new byte[textCrypter.Length + keyRSACriptata.Length];

            // Framed ciphertext first, then the RSA block: the layout that both
            // DecriptaBytesCertificato and DecriptaBytesChiavePrivata unpack.
            Buffer.BlockCopy(textCrypter, 0, array, 0, textCrypter.Length);
            Buffer.BlockCopy(keyRSACriptata, 0, array, textCrypter.Length, keyRSACriptata.Length);

            return array;
        }

        /// <summary>
        /// Ritorna il certificato dal store (cerca sia nell'utente che nella macchina)
        /// </summary>
        private static X509Certificate2 GetCertificatoDaStore(string soggetto)
        {
            // The current-user store wins; the machine store is searched only when the first
            // search finds no valid match.
            X509Certificate2 ret = GetCertificatoDaStore(StoreLocation.CurrentUser, soggetto);
            if (ret == null)
            {
                ret = GetCertificatoDaStore(StoreLocation.LocalMachine, soggetto);
            }

            // A subject found in neither store raises an error, so callers never receive null from
            // this overload.
            if (ret == null)
            {
                throw new ApplicationException(Localizzazione.GetMessaggioError("ERR_CERTIFICATO_NOT_FOUND"));
            }

            return ret;
        }

        /// <summary>
        /// Ritorna il certificalto dello store specificanto location e soggetto
        /// </summary>
        private static X509Certificate2 GetCertificatoDaStore(StoreLocation location, string soggetto)
        {
            X509Certificate2 ret = null;

            // Opens the store with the default name for the given location, read-only.
            X509Store store = new X509Store(location);
            store.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate2 cer in store.Certificates)
            {
                // The subject must equal the full distinguished-name string, compared
                // case-insensitively; a partial name such as the CN value alone does not match.
                if (string.Compare(soggetto, cer.Subject, true) == 0)
                {
                    // Expired and not-yet-valid certificates are skipped, judged against local
                    // time.
                    if (cer.NotBefore <= DateTime.Now && cer.NotAfter >= DateTime.Now)
                    {
                        // Among several valid matches, the one with the latest NotBefore is kept.
                        if (ret == null)
                        {
                            ret = cer;
                        }
                        else if (ret.NotBefore < cer.NotBefore)
                        {
                            ret = cer;
                        }
                    }
                }
            }

            store.Close();

            return ret;
        }

        /// <summary>
        /// Ritorna la lista dei soggetti dei certificati presenti sul pc
        /// </summary>
        private static List<string> GetSoggettiCertificati(List<string> ar, StoreLocation location)
        {
            // A null list is replaced by a new one, so the result can be passed into the next
            // call.
            if (ar == null)
            {
                ar = new List<string>();
            }

            X509Store store = new X509Store(location);
            store.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate2 cer in store.Certificates)
            {
                // Each subject is added once, across both stores when the same list is passed in.
                if (!(ar.Contains(cer.Subject)))
                {
                    // Only certificates valid now are listed, the same filter
                    // GetCertificatoDaStore applies, so each listed subject can be found by it.
                    if (cer.NotBefore <= DateTime.Now && cer.NotAfter >= DateTime.Now)
                    {
                        ar.Add(cer.Subject);
                    }
                }
            }

            store.Close();

            return ar;
        }

        #endregion
    }
}
