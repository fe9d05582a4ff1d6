/*
 * Parses a Windows INF file into sections and answers two questions about it: whether its
 * [Version] section marks it as a printer driver, and which model names it lists for the running
 * OS architecture. Both public methods first build a case-insensitive section map with
 * ReadSections and then scan its lines. They find '=' with IndexOutsideQuotes, so separators
 * inside double quotes are ignored. GetSupportedModels follows each [Manufacturer] entry to its
 * decorated model sections and maps %token% names through [Strings] with Resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QuadeTec
{
    /// <summary>
    /// Reads printer INF files: whether an INF is a printer driver, and the model names that it
    /// installs on this machine's architecture.
    /// </summary>
    public static class SmartInfParser
    {
        /// <summary>
        /// Compared with a ClassGUID value, ignoring case.
        /// </summary>
        private const string PrinterClassGuid = "{4D36E979-E325-11CE-BFC1-08002BE10318}";

        public static bool IsValidPrinterInf(string infPath)
        {
            var sections = ReadSections(infPath);
            if (!sections.TryGetValue("Version", out var version)) return false;

            foreach (var line in version)
            {
                int eq = IndexOutsideQuotes(line, '=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                // The value loses surrounding spaces and double quotes, so class = "printer"
                // matches as well as Class=Printer. One matching line is enough to return true.
                string value = line.Substring(eq + 1).Trim().Trim('"');
                if ((key.Equals("Class", StringComparison.OrdinalIgnoreCase) && value.Equals("Printer", StringComparison.OrdinalIgnoreCase)) ||
                    (key.Equals("ClassGUID", StringComparison.OrdinalIgnoreCase) && value.Equals(PrinterClassGuid, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        public static List<string> GetSupportedModels(string infPath)
        {
            var sections = ReadSections(infPath);
            var models = new List<string>();
            if (!sections.TryGetValue("Manufacturer", out var manufacturers)) return models;

            var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (sections.TryGetValue("Strings", out var stringLines))
            {
                foreach (var line in stringLines)
                {
                    int eq = IndexOutsideQuotes(line, '=');
                    // A key needs at least one character before '='. A repeated key overwrites the
                    // earlier one. Values keep their quotes here; Resolve strips them later.
                    if (eq > 0) strings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }

            // "NTamd64.6.0" targets amd64; a plain "NT" or "NT.6.0" targets x86.
            string machineArch = Environment.Is64BitOperatingSystem ? "amd64" : "x86";

            foreach (var line in manufacturers)
            {
                int eq = IndexOutsideQuotes(line, '=');
                if (eq < 0) continue;
                // The text after '=' is the models section name followed by optional decorations.
                // For example, "Laser, NTamd64, NTx86" gives the section Laser with two
                // decorations.
                var parts = line.Substring(eq + 1).Split(',');
                string modelsSection = parts[0].Trim();

                var sectionNames = new List<string>();
                // Sem decoração, a seção vale só para Windows de 32 bits.
                if (parts.Length == 1 && !Environment.Is64BitOperatingSystem) sectionNames.Add(modelsSection);
                for (int i = 1; i < parts.Length; i++)
                {
                    string decoration = parts[i].Trim();
                    if (!decoration.StartsWith("NT", StringComparison.OrdinalIgnoreCase)) continue;
                    // The architecture is the text between NT and the first dot. NTamd64.6.0 gives
                    // amd64 and NTx86 gives x86. NT.6.0 gives an empty string, which only an x86
                    // machine accepts. Decorations that do not start with NT are skipped.
                    string arch = decoration.Substring(2).Split('.')[0];
                    if (arch.Equals(machineArch, StringComparison.OrdinalIgnoreCase) || (arch.Length == 0 && machineArch == "x86"))
                    {
                        // The full decorated name is what gets looked up, so the section must be
                        // named exactly Laser.NTamd64 (case aside).
                        sectionNames.Add(modelsSection + "." + decoration);
                    }
                }

                foreach (var sectionName in sectionNames)
                {
                    // A listed section that is absent from the file adds nothing.
                    if (!sections.TryGetValue(sectionName, out var modelLines)) continue;
                    foreach (var modelLine in modelLines)
                    {
                        int modelEq = IndexOutsideQuotes(modelLine, '=');
                        // Lines with no key before '=' are skipped.
                        if (modelEq <= 0) continue;
                        string name = Resolve(modelLine.Substring(0, modelEq).Trim(), strings);
                        // Duplicates are dropped with a case-sensitive comparison, and order of
                        // first appearance is kept. For example, %LaserModel% listed for both a
                        // USBPRINT and a WSDPRINT ID yields one entry.
                        if (name.Length > 0 && !models.Contains(name)) models.Add(name);
                    }
                }
            }
            return models;
        }

        /// <summary>
        /// Lines of each section, comments and blank lines removed. Sections that appear more than
        /// once are joined, as Windows does.
        /// </summary>
        private static Dictionary<string, List<string>> ReadSections(string infPath)
        {
            var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string>? current = null;

            // Sem BOM o INF é lido como ANSI; com BOM (UTF-16 ou UTF-8) a codificação vem dele.
            foreach (var rawLine in File.ReadAllLines(infPath, Encoding.Default))
            {
                int comment = IndexOutsideQuotes(rawLine, ';');
                // A ';' inside double quotes does not start a comment, so "Jato; Cor 300" survives
                // whole.
                string line = (comment >= 0 ? rawLine.Substring(0, comment) : rawLine).Trim();
                if (line.Length == 0) continue;

                // A header needs a ']' after the opening '['. Any text after the ']' is ignored.
                if (line.StartsWith("[") && line.IndexOf(']') > 0)
                {
                    string name = line.Substring(1, line.IndexOf(']') - 1).Trim();
                    // Reusing the list already stored under this name is what merges a repeated
                    // section.
                    if (!sections.TryGetValue(name, out current))
                    {
                        current = new List<string>();
                        sections[name] = current;
                    }
                }
                else
                {
                    // Lines before the first header have no section and are dropped.
                    current?.Add(line);
                }
            }
            return sections;
        }

        private static int IndexOutsideQuotes(string line, char target)
        {
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                // Each double quote toggles the quoted state, so the first target seen after an
                // even number of quotes is returned. The result is -1 when there is none.
                if (line[i] == '"') inQuotes = !inQuotes;
                else if (line[i] == target && !inQuotes) return i;
            }
            return -1;
        }

        /// <summary>
        /// %Token% is looked up in [Strings]; the quotes around the name are removed.
        /// </summary>
        private static string Resolve(string value, Dictionary<string, string> strings)
        {
            // A length above 2 keeps "%%" out of the lookup. An unknown token comes back with its
            // percent signs, only trimmed. Example: %LaserModel% becomes "Laser A 100 PCL6", then
            // Laser A 100 PCL6 after the quote trim.
            if (value.Length > 2 && value.StartsWith("%") && value.EndsWith("%") &&
                strings.TryGetValue(value.Substring(1, value.Length - 2), out var resolved))
            {
                value = resolved;
            }
            return value.Trim().Trim('"');
        }
    }
}
