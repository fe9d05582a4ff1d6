/*
 * Writes INF text to temporary files in chosen encodings and checks what SmartInfParser reads from
 * them. Each file is deleted in a finally block.
 */
using System.Text;
using Xunit;

namespace QuadeTec.Tests
{
    public class SmartInfParserTests
    {
        private static string WriteInf(string text, Encoding encoding)
        {
            string path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.inf");
            File.WriteAllText(path, text, encoding);
            return path;
        }

        [Fact]
        public void PrinterInfInUtf16_ListsThe64BitModelsOnceInFileOrder()
        {
            // Saved as UTF-16 with a BOM. On a 64-bit OS only Laser.NTamd64 and Jato.NTamd64.6.0
            // qualify. The repeated %LaserModel% counts once, the inline comment after the
            // Manufacturer entry is stripped, and the ';' inside the quoted JatoModel string is
            // kept.
            string path = WriteInf(@"
[Version]
Signature=""$Windows NT$""
Class=Printer
Provider=%Mfg1%

[Manufacturer]
%Mfg1% = Laser, NTamd64, NTx86   ; modelos laser
%Mfg2% = Jato, NTx86, NTamd64.6.0

[Laser.NTamd64]
%LaserModel% = LASER_INSTALL, USBPRINT\LaserA
""Laser B 200"" = LASER_INSTALL, USBPRINT\LaserB
%LaserModel% = LASER_INSTALL, WSDPRINT\LaserA

[Laser.NTx86]
""Laser x86 Only"" = LASER_INSTALL, USBPRINT\LaserX

[Jato.NTx86]
""Jato x86"" = JATO_INSTALL, USBPRINT\JatoX

[Jato.NTamd64.6.0]
; comentario
%JatoModel% = JATO_INSTALL, USBPRINT\JatoA

[Strings]
Mfg1 = ""Fabricante Um""
Mfg2 = ""Fabricante Dois""
LaserModel = ""Laser A 100 PCL6""
JatoModel = ""Jato; Cor 300""
", new UnicodeEncoding(false, true));
            try
            {
                Assert.True(SmartInfParser.IsValidPrinterInf(path));
                Assert.Equal(new[] { "Laser A 100 PCL6", "Laser B 200", "Jato; Cor 300" }, SmartInfParser.GetSupportedModels(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("Class=Printer", true)]
        [InlineData("class = \"printer\"", true)]
        [InlineData("ClassGUID={4d36e979-e325-11ce-bfc1-08002be10318}", true)]
        [InlineData("Class=Net\nClassGUID={4d36e972-e325-11ce-bfc1-08002be10318}", false)]
        public void IsValidPrinterInf_ChecksClassOrClassGuidOfVersionSection(string versionLines, bool expected)
        {
            // The lowercase [version] header exercises case-insensitive section lookup. [Strings]
            // holds Class=Printer, so the last case proves that only [Version] is checked.
            string path = WriteInf($"[version]\nSignature=\"$Windows NT$\"\n{versionLines}\n[Strings]\nClass=Printer\n", new UTF8Encoding(false));
            try
            {
                Assert.Equal(expected, SmartInfParser.IsValidPrinterInf(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void InfWithOnlyX86Sections_GivesNoModelsOn64BitMachine()
        {
            // The expected empty list holds only on a 64-bit OS, so the test asserts that first.
            Assert.True(Environment.Is64BitOperatingSystem);
            // NTx86 names x86, NT.6.0 has an empty architecture, and Simples has no decoration.
            // The parser accepts all three only on x86.
            string path = WriteInf(@"
[Version]
Class=Printer
[Manufacturer]
""Um"" = Velho, NTx86
""Dois"" = Antigo, NT.6.0
""Tres"" = Simples
[Velho.NTx86]
""Velho 1"" = INSTALL, ID1
[Antigo.NT.6.0]
""Antigo 1"" = INSTALL, ID2
[Simples]
""Simples 1"" = INSTALL, ID3
", new UTF8Encoding(false));
            try
            {
                Assert.Empty(SmartInfParser.GetSupportedModels(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
