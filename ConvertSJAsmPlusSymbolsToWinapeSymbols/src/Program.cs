/*
 * Converts every .sym file directly inside a folder into one output symbol file. Main validates
 * the two arguments, opens the output writer once, and hands it to populateStreamFromInputFile for
 * each input file, summing the counts it returns. Each line with a name before a colon becomes
 * "name #address", the address being the line's last four characters.
 */
using System;
using System.IO;
using System.Text;

namespace ConvertSJAsmPlusSymbolsToWinapeSymbols
{
    public class Program
    {
        private const string EXTENSION_SYMBOL_PATTERN = "*.sym";

        private static void Main(string[] args)
        {
            // Any other argument count prints usage and exits without touching files.
            if (args.Length != 2)
            {
                Console.WriteLine("ConvertSJAsmPlusSymbolsToWinapeSymbols - A small tool by Sample Coder/Demo Crew.");
                Console.WriteLine("Usage: ConvertSJAsmPlusSymbolsToWinapeSymbols <symbol folder> <path and file name of the generated file>");
                return;
            }

            string inputFolder = args[0];
            string outputFile = args[1];

            string[] inputFiles = Directory.GetFiles(inputFolder, EXTENSION_SYMBOL_PATTERN);
            var nbEntriesResulting = 0;

            var outputInfo = new FileInfo(outputFile);
            // CreateText replaces any existing output; the using block flushes and closes it after
            // all inputs are appended.
            using (var streamWriter = outputInfo.CreateText())
            {
                foreach (string inputFile in inputFiles)
                {
                    nbEntriesResulting += populateStreamFromInputFile(inputFile, streamWriter);
                }
            }

            Console.WriteLine("Created entries: " + nbEntriesResulting);
        }

        private static int populateStreamFromInputFile(string inputFile, StreamWriter streamWriter)
        {
            var nbLinesWritten = 0;

            var sb = new StringBuilder(30);

            using (TextReader textReader = new StreamReader(inputFile))
            {
                string line;
                while ((line = textReader.ReadLine()) != null)
                {
                    int indexOfColon = line.IndexOf(':');

                    // Lines with no colon, or a colon in the first position, are skipped and not
                    // counted.
                    if (indexOfColon > 0)     // Nonzero index
                    {
                        string symbolName = line.Substring(0, indexOfColon);
                        // For "start: EQU 0x00008000" this yields "8000", so the written line is
                        // "start #8000".
                        string address = line.Substring(line.Length - 4, 4);
                        // Resetting the length reuses one builder for every line.
                        sb.Length = 0;
                        sb.Append(symbolName);
                        sb.Append(" #");
                        sb.Append(address);
                        streamWriter.WriteLine(sb.ToString());
                        nbLinesWritten++;
                    }
                }
            }

            return nbLinesWritten;
        }
    }
}
