/*
 * Runs two console programs end to end against files in a per-test temporary folder and checks
 * their console output and the files they write. The constructor creates the folder, a symbols
 * subfolder and a small snapshot file; each test writes .sym files, starts a program through run,
 * then inspects the output. Dispose removes the whole folder, and because xUnit builds a new
 * instance per test, no test sees another's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs each program as its own process, as a user would, on files in a temporary folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string ADD_BREAKPOINTS = "AddBreakpointsToSnapshot";
        private const string CONVERT_SYMBOLS = "ConvertSJAsmPlusSymbolsToWinapeSymbols";
        /// <summary>
        /// Fixed snapshot contents; tests check that these bytes stay as the file's prefix,
        /// whatever gets appended.
        /// </summary>
        private static readonly byte[] SNAPSHOT_BYTES = { 0x4d, 0x56, 0x20, 0x2d };

        private readonly string folder = Directory.CreateTempSubdirectory("z80tools").FullName;
        private readonly string symbolFolder;
        private readonly string snapshotFile;

        public ProgramTests()
        {
            symbolFolder = Directory.CreateDirectory(Path.Combine(folder, "symbols")).FullName;
            snapshotFile = Path.Combine(folder, "game.sna");
            File.WriteAllBytes(snapshotFile, SNAPSHOT_BYTES);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private void writeSymbols(string fileName, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(symbolFolder, fileName), lines);
        }

        /// <summary>
        /// Runs the program's dll with the dotnet host, using the temporary folder as working
        /// directory. It fails the test on any nonzero exit code, so even the error cases below
        /// must exit with 0. Trailing newlines are trimmed so assertions compare only the text.
        /// </summary>
        private string run(string program, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                WorkingDirectory = folder
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            using (var process = Process.Start(startInfo))
            {
                // Reading all output before waiting avoids a hang if the child fills the
                // redirected pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.TrimEnd();
            }
        }

        /// <summary>
        /// Returns only what the program appended after the original snapshot bytes, after
        /// asserting those bytes were left untouched.
        /// </summary>
        private byte[] chunkAfterSnapshot()
        {
            byte[] bytes = File.ReadAllBytes(snapshotFile);
            Assert.Equal(SNAPSHOT_BYTES, bytes.Take(SNAPSHOT_BYTES.Length));
            return bytes.Skip(SNAPSHOT_BYTES.Length).ToArray();
        }

        [Fact]
        public void DefaultPrefixAppendsOneItemPerBreakpointLabel()
        {
            writeSymbols("main.sym",
                "start: EQU 0x00008000",
                "BRK_loop: EQU 0x0000801A",
                "table: EQU 0x0000C000",
                "BRK_end: EQU 0x00008100");

            string output = run(ADD_BREAKPOINTS, snapshotFile, symbolFolder);

            Assert.Equal("AddBreakpointsToSnapshot: 2 breakpoint(s) were added to the Snapshot.", output);
            // Chunk layout as asserted here: "BRKS", a 4-byte little-endian payload length, then 5
            // bytes per breakpoint. For BRK_loop at 0x801A the entry is 1A 80 00 00 00, so two
            // entries give length 10. Entries follow the order of the labels in the symbol file.
            byte[] expected = Encoding.ASCII.GetBytes("BRKS")
                .Concat(new byte[] { 10, 0, 0, 0, 0x1a, 0x80, 0, 0, 0, 0x00, 0x81, 0, 0, 0 })
                .ToArray();
            Assert.Equal(expected, chunkAfterSnapshot());
        }

        [Fact]
        public void ThirdArgumentReplacesTheDefaultPrefix()
        {
            // BRK_loop no longer matches once the prefix is DBG_, while DBG_ labels are gathered
            // across both files.
            writeSymbols("main.sym", "BRK_loop: EQU 0x0000801A", "DBG_draw: EQU 0x00008200");
            writeSymbols("sound.sym", "DBG_play: EQU 0x00009000", "DBG_stop: EQU 0x00009010");

            string output = run(ADD_BREAKPOINTS, snapshotFile, symbolFolder, "DBG_");

            Assert.Equal("AddBreakpointsToSnapshot: 3 breakpoint(s) were added to the Snapshot.", output);
            byte[] chunk = chunkAfterSnapshot();
            // Three entries of 5 bytes give payload length 15, after the 4-byte tag and the 4-byte
            // length.
            Assert.Equal(4 + 4 + 3 * 5, chunk.Length);
            Assert.Equal(new byte[] { 15, 0, 0, 0 }, chunk.Skip(4).Take(4));
        }

        [Fact]
        public void NoMatchingLabelAddsOneDummyBreakpoint()
        {
            // The label contains BRK_ but does not start with it, so nothing matches.
            writeSymbols("main.sym", "start: EQU 0x00008000", "loop_BRK_: EQU 0x0000801A");

            string output = run(ADD_BREAKPOINTS, snapshotFile, symbolFolder);

            Assert.Equal("AddBreakpointsToSnapshot: 1 breakpoint(s) were added to the Snapshot, including one dummy breakpoint.", output);
            // With no match, one entry with address FF FF and a 1 in its third byte is still
            // written, giving length 5.
            byte[] expected = Encoding.ASCII.GetBytes("BRKS")
                .Concat(new byte[] { 5, 0, 0, 0, 0xff, 0xff, 1, 0, 0 })
                .ToArray();
            Assert.Equal(expected, chunkAfterSnapshot());
        }

        [Fact]
        public void MissingSnapshotAndWrongArgumentsWriteNothing()
        {
            writeSymbols("main.sym", "BRK_loop: EQU 0x0000801A");
            string missingSnapshot = Path.Combine(folder, "missing.sna");
            string outputFile = Path.Combine(folder, "out.sym");

            Assert.Equal("AddBreakpointsToSnapshot: Snapshot file doesn't exist.", run(ADD_BREAKPOINTS, missingSnapshot, symbolFolder));
            Assert.False(File.Exists(missingSnapshot));

            // Four arguments are one too many and only produce usage text, as the second of two
            // output lines.
            string usage = run(ADD_BREAKPOINTS, snapshotFile, symbolFolder, "BRK_", "extra");
            Assert.EndsWith("Usage: AddBreakpointsToSnapshot <snaphotFileName> <symbol folder> [<breakpoint label prefix>]", usage);
            Assert.Equal(2, usage.Split('\n').Length);
            // The usage path must leave the snapshot byte-for-byte as it was.
            Assert.Equal(SNAPSHOT_BYTES, File.ReadAllBytes(snapshotFile));

            usage = run(CONVERT_SYMBOLS, symbolFolder, outputFile, "extra");
            Assert.EndsWith("Usage: ConvertSJAsmPlusSymbolsToWinapeSymbols <symbol folder> <path and file name of the generated file>", usage);
            Assert.Equal(2, usage.Split('\n').Length);
            Assert.False(File.Exists(outputFile));
        }

        [Fact]
        public void ConvertWritesOneEntryPerNamedSymbolLine()
        {
            // Lines without a colon are skipped and so is ":hidden", whose name before the colon
            // is empty. That leaves three of the five lines.
            writeSymbols("main.sym", "start: EQU 0x00008000", "BRK_loop: EQU 0x0000801A", "; no colon here");
            writeSymbols("sound.sym", ":hidden EQU 0x00001234", "play: EQU 0x0000C010");
            string outputFile = Path.Combine(folder, "game.winape.sym");
            // Stale content that must not survive, showing the output file is replaced rather than
            // appended to.
            File.WriteAllText(outputFile, "old #0000\nolder #0001\noldest #0002\nlast #0003\n");

            string output = run(CONVERT_SYMBOLS, symbolFolder, outputFile);

            Assert.Equal("Created entries: 3", output);
            // Sorted before comparing because the test does not depend on which symbol file is
            // read first. Each entry is the name, a space, "#" and the low four hex digits of the
            // value.
            Assert.Equal(new[] { "BRK_loop #801A", "play #C010", "start #8000" },
                File.ReadAllLines(outputFile).OrderBy(line => line, StringComparer.Ordinal));
        }
    }
}
