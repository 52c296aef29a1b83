/*
 * Scans every *.sym file in a folder for lines that start with a label prefix, reads the
 * hexadecimal token after the last space on each such line as a breakpoint address, and appends a
 * "BRKS" chunk listing those breakpoints to the end of an existing snapshot file. Main gathers the
 * addresses through getBreakpointAddresses and ParseHexadecimalString. It then writes the chunk
 * tag, a 32-bit little-endian byte count and one five-byte record per breakpoint. Every write
 * helper first moves the stream position to the current length, so each piece lands after what was
 * already written, in call order.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace AddBreakpointsToSnapshot
{
    public class Program
    {
        #region Attributes
        /// <summary>
        /// Holds one record: an address of which only the low 16 bits are written, and a flag that
        /// is written as a byte of 1 or 0.
        /// </summary>
        public class Breakpoint
        {
            public uint address = 0;
            public bool isInC2 = false;

            public Breakpoint(uint address, bool isInC2)
            {
                this.address = address;
                this.isInC2 = isInC2;
            }
        }
        /// <summary>
        /// Used only when no label matched, so the chunk never holds zero records.
        /// </summary>
        private const uint DUMMY_BREAKPOINT_ADDRESS = 0xffff;
        private const string EXTENSION_SYMBOL_PATTERN = "*.sym";
        private const string DEFAULT_BREAKPOINT_LABEL_PATTERN = "BRK_";
        /// <summary>
        /// Main may replace this from the third argument before any symbol file is read.
        /// </summary>
        private static string currentBreakpointLabelPattern = DEFAULT_BREAKPOINT_LABEL_PATTERN;
        private const string BREAKPOINT_CHUNK_TAG = "BRKS";
        private const int BREAKPOINT_ITEM_SIZE = 5;
        #endregion Attributes

        #region Methods
        static void Main(string[] args)
        {
            // Any argument count other than two or three prints usage and exits without touching
            // any file.
            if (args.Length != 2 && args.Length != 3)
            {
                Console.WriteLine("AddBreakpointsToSnapshot - A small tool by Jdoe/Demogroup.");
                Console.WriteLine("Usage: AddBreakpointsToSnapshot <snaphotFileName> <symbol folder> [<breakpoint label prefix>]");
                return;
            }
            string snapshotFilename = args[0];
            if (args.Length == 3)
                currentBreakpointLabelPattern = args[2];

            // Without a SearchOption only the top level of the folder is searched, and files are
            // read in the order returned.
            string[] files = Directory.GetFiles(args[1], EXTENSION_SYMBOL_PATTERN);
            LinkedList<Breakpoint> breakpoints = new LinkedList<Breakpoint>();
            foreach (string file in files)
            {
                LinkedList<uint> breakpointAdressesInFile = getBreakpointAddresses(file);
                foreach(uint address in breakpointAdressesInFile)
                {
                    Breakpoint breakpoint = new Breakpoint(address, false);
                    breakpoints.AddLast(breakpoint);
                }
            }
            // With no matches the list becomes the single dummy record, so the count is 1 and the
            // length field is 5.
            bool isEmpty = (breakpoints.Count == 0);
            if (isEmpty)
            {
                // Adding a dummy breakpoint that should never appear on the area and therefore never triggered.
                Breakpoint breakpoint = new Breakpoint(DUMMY_BREAKPOINT_ADDRESS, true);
                breakpoints.AddLast(breakpoint);
            }
            int breakpointNb = breakpoints.Count;

            FileInfo snapshotFile = new FileInfo(snapshotFilename);
            // This check runs only after all symbol files are parsed; if the file is missing,
            // nothing is written.
            if(!snapshotFile.Exists)
            {
                Console.WriteLine("AddBreakpointsToSnapshot: Snapshot file doesn't exist.");
                return;
            }
            // OpenWrite keeps the existing bytes, and the helpers seek to the end, so the chunk is
            // appended after the snapshot.
            using (FileStream fileStream = snapshotFile.OpenWrite())
            {
                addStringToFile(fileStream, BREAKPOINT_CHUNK_TAG);
                // For example, 3 breakpoints give 15, which is written as the bytes 0F 00 00 00.
                int breakpointBytesNb = breakpointNb * BREAKPOINT_ITEM_SIZE; // 5 bytes for each item: 16bit address, 8bit inC2 flag, 16bit data (which we don't care)
                addIntegerToFile(fileStream, breakpointBytesNb);

                foreach (Breakpoint breakpoint in breakpoints)
                {
                    addBreakpointToFileStream(fileStream, breakpoint);
                }
            }

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("AddBreakpointsToSnapshot: ");
            stringBuilder.Append(breakpointNb);
            stringBuilder.Append(" breakpoint(s) were added to the Snapshot");
            if (isEmpty)
                stringBuilder.Append(", including one dummy breakpoint");
            stringBuilder.Append(".");
            Console.WriteLine(stringBuilder);
        }

        private static void addBreakpointToFileStream(FileStream fileStream, Breakpoint breakpoint)
        {
            // Only the low 16 bits are written, low byte first, so 0x1234 becomes 34 12 and any
            // higher bits are dropped.
            addWordToFile(fileStream, (int)breakpoint.address);
            addByteToFile(fileStream, (byte)(breakpoint.isInC2 ? 1 : 0));
            addWordToFile(fileStream, 0);    // Unused (at least for now)
        }

        private static void addStringToFile(FileStream fileStream, string str)
        {
            fileStream.Position = fileStream.Length;
            foreach (char c in str)
                fileStream.WriteByte((byte)c);
        }

        private static void addIntegerToFile(FileStream fileStream, int number)
        {
            fileStream.Position = fileStream.Length;
            // Little-endian order: the least significant byte is written first.
            fileStream.WriteByte((byte)((number >> 0) & 0xff));
            fileStream.WriteByte((byte)((number >> 8) & 0xff));
            fileStream.WriteByte((byte)((number >> 16) & 0xff));
            fileStream.WriteByte((byte)((number >> 24) & 0xff));
        }

        private static void addWordToFile(FileStream fileStream, int number)
        {
            fileStream.Position = fileStream.Length;
            fileStream.WriteByte((byte)((number >> 0) & 0xff));
            fileStream.WriteByte((byte)((number >> 8) & 0xff));
        }

        private static void addByteToFile(FileStream fileStream, byte number)
        {
            fileStream.Position = fileStream.Length;
            fileStream.WriteByte(number);
        }

        private static LinkedList<uint> getBreakpointAddresses(string symbolFilename)
        {
            LinkedList<uint> breakpointAddresses = new LinkedList<uint>();

            using (TextReader textReader = new StreamReader(symbolFilename))
            {
                string line;
                while ((line = textReader.ReadLine()) != null)
                {
                    if(line.StartsWith(currentBreakpointLabelPattern))
                    {
                        // For "BRK_a 0x4000" the last space is at index 5, giving "0x4000". Lines
                        // with no space or a trailing space add nothing.
                        int addressIndex = line.LastIndexOf(' ');
                        if(addressIndex >= 0 && addressIndex + 1 < line.Length)
                        {
                            string hexadecimalString = line.Substring(addressIndex + 1, line.Length - (addressIndex + 1));
                            uint address = ParseHexadecimalString(hexadecimalString);
                            breakpointAddresses.AddLast(address);
                        }
                    }
                }
            }
            return breakpointAddresses;
        }

        private static uint ParseHexadecimalString(string str)
        {
            if (str.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                str = str.Substring(2);
            // The prefix is stripped without regard to case. A token that is not hex makes
            // uint.Parse throw, and nothing here catches it, so the run ends before the snapshot
            // is opened.
            return uint.Parse(str, NumberStyles.HexNumber);
        }
        #endregion
    }
}
