/*
 * Writes a language file into a fresh temporary folder and makes that folder the current
 * directory. It then checks that messages and usage text come from that file. Where the file lacks
 * a key, or once the file is deleted, the built-in English text is expected instead.
 */
using System;
using System.IO;
using JalveVo;
using Xunit;

namespace AlviDor.Tests
{
    /// <summary>
    /// Messaggi e uso letti dal file della lingua, con l'inglese interno dove manca
    /// </summary>
    public class LocalizzazioneTest
    {
        [Fact]
        public void MessaggiDalFileDellaLingua()
        {
            string cartella = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(cartella);
            // Between [USE] and [/USE] the usage line starts with ';', yet GetUse is expected to
            // return it without that sign.
            File.WriteAllText(Path.Combine(cartella, "msg_eng.ini"), "; prova\n[ERROR]\nERR_LINEA_COMANDO=riga di comando errata\n[RESULT]\nRESULT_OK=fatto\n[USE]\n;uso: {0} comando\n[/USE]\n");
            Environment.CurrentDirectory = cartella;

            Assert.Equal("riga di comando errata", Localizzazione.GetMessaggioError("ERR_LINEA_COMANDO"));
            Assert.Equal("fatto", Localizzazione.GetMessaggio("RESULT", "RESULT_OK"));
            // This key is absent from the file, so the built-in English text is expected.
            Assert.Equal("incorrect password or corrupt text", Localizzazione.GetMessaggioError("ERR_PASSWORD_ERRATA"));
            Assert.StartsWith("uso: ", Localizzazione.GetUse().Trim());
            Assert.EndsWith(" comando", Localizzazione.GetUse().Trim());
            int codice;
            // An unknown command makes Main print the error message first, here taken from the
            // file.
            Assert.StartsWith("riga di comando errata", ProgramTest.Esegui(out codice, "-x"));

            File.Delete(Path.Combine(cartella, "msg_eng.ini"));
            Assert.Equal("arguments of the command line is not valid", Localizzazione.GetMessaggioError("ERR_LINEA_COMANDO"));
            Assert.Contains("-info          displays information about the program", Localizzazione.GetUse());
        }
    }
}
