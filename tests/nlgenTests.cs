/*
 * Exercises the nlgen command-line tool from end to end. Each test writes two assembler listings
 * and a linker map into a throwaway folder, then runs processArgs or GenerateNamelistFiles. It
 * then checks the console text captured in m_out and any .nl files written beside the inputs.
 * xUnit makes a new instance for each test, so the constructor and Dispose set up and tear down
 * the folder, the current directory and Console.Out around every test.
 */
using System;
using System.IO;
using Xunit;

namespace nlgen.Tests
{
    /* Each test runs in a fresh temporary folder made the current directory,
     * since processArgs accepts only relative file names. */
    public class nlgenTests : IDisposable
    {
        /// <summary>
        /// Offsets are relative to each segment: counter sits at ZEROPAGE offset 0, and reset's
        /// code fills CODE offsets 0 to 3. The indented comment at offset 1 has no bytes of its
        /// own.
        /// </summary>
        private const String MainLst =
            "000000r 1               .segment \"ZEROPAGE\"\n" +
            "000000r 1               .exportzp counter\n" +
            "000000r 1  xx           counter: .res 1\n" +
            "000001r 1               .segment \"CODE\"\n" +
            "000000r 1               .proc reset\n" +
            "000000r 1  78               sei         ; no interrupts\n" +
            "000001r 1                   ; set up the stack\n" +
            "000001r 1  A2 FF            ldx #$FF    ; stack top\n" +
            "000003r 1  9A               txs\n" +
            "000004r 1               .endproc\n";

        /// <summary>
        /// The label wait sits at offset 0 of util's CODE, which the map shifts to offset 4 in the
        /// linked segment.
        /// </summary>
        private const String UtilLst =
            "000000r 1               .segment \"CODE\"\n" +
            "000000r 1               wait:\n" +
            "000000r 1  60               rts\n";

        /// <summary>
        /// Per-module segment placement: util.o's CODE starts at 4, right after main.o's 4-byte
        /// CODE.
        /// </summary>
        private const String Map =
            "Modules list:\n" +
            "-------------\n" +
            "main.o:\n" +
            "    CODE              Offs=000000  Size=000004  Align=00001  Fill=0000\n" +
            "    ZEROPAGE          Offs=000000  Size=000001  Align=00001  Fill=0000\n" +
            "util.o:\n" +
            "    CODE              Offs=000004  Size=000001  Align=00001  Fill=0000\n";

        private String m_previousDirectory;
        private String m_directory;
        private TextWriter m_previousOut;
        private StringWriter m_out;

        public nlgenTests()
        {
            // Saved so Dispose can restore it, since the current directory is shared by the whole
            // process.
            m_previousDirectory = Directory.GetCurrentDirectory();
            m_directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(m_directory);
            Directory.SetCurrentDirectory(m_directory);
            File.WriteAllText("main.lst", MainLst);
            File.WriteAllText("util.lst", UtilLst);
            File.WriteAllText("game.map", Map);
            // Console output is swapped for a StringWriter so tests can assert on the printed
            // messages.
            m_previousOut = Console.Out;
            m_out = new StringWriter();
            Console.SetOut(m_out);
        }

        public void Dispose()
        {
            Console.SetOut(m_previousOut);
            // The folder is left before it is deleted, so the process does not stay inside a
            // removed directory.
            Directory.SetCurrentDirectory(m_previousDirectory);
            Directory.Delete(m_directory, true);
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            Assert.True(new nlgen().processArgs(new[] { "-h" }));
            Assert.Contains("-nl NAMELIST_KEY SEGMENT_NAME SEGMENT_ADDRESS", m_out.ToString());
        }

        [Fact]
        public void GenerateWritesRelocatedEntries()
        {
            // CODE base C000 plus util.o's offset 4 puts wait at $C004, and reset at main.o offset
            // 0 maps to $C000.
            new nlgen().GenerateNamelistFiles(new[] { "-rom", "game.nes", "-nl", "ram", "ZEROPAGE", "0000", "-nl", "7", "CODE", "C000",
                "-map", "game.map", "-lst", "main.lst", "-lst", "util.lst" });

            Assert.Equal(new[] { "$0000# counter:#" }, File.ReadAllLines("game.nes.ram.nl"));
            // The $C001 entry reads back as three lines: the standalone comment and the ldx
            // comment each follow on their own line, starting with a backslash. txs at offset 3
            // has neither a label nor a comment, so it gets no entry.
            Assert.Equal(new[] { "$C000# .proc reset#; no interrupts", "$C001##...", @"\; set up the stack", @"\; stack top", "$C004# wait:#" },
                File.ReadAllLines("game.nes.7.nl"));
        }

        [Theory]
        [InlineData("Segment name ZERO-PAGE is invalid.", "-rom", "game.nes", "-map", "game.map", "-nl", "ram", "ZERO-PAGE", "0000")]
        [InlineData("Segment address 000 is invalid. Must be a 4 digit hex number.", "-rom", "game.nes", "-map", "game.map", "-nl", "ram", "ZEROPAGE", "000")]
        [InlineData("Namelist key invalid.", "-rom", "game.nes", "-map", "game.map", "-nl", "rom", "ZEROPAGE", "0000")]
        [InlineData("-nl switch expects three arguments.", "-rom", "game.nes", "-map", "game.map", "-nl", "ram", "ZEROPAGE")]
        [InlineData(".lst file missing.lst does not exist.", "-rom", "game.nes", "-map", "game.map", "-lst", "missing.lst")]
        [InlineData(".map file missing.map does not exist.", "-rom", "game.nes", "-map", "missing.map")]
        [InlineData("You must specify the name of your rom with -rom ROM_FILE_NAME.", "-map", "game.map", "-nl", "ram", "ZEROPAGE", "0000")]
        [InlineData("You must specify the name of your map file with -map MAP_FILE_NAME.", "-rom", "game.nes", "-nl", "ram", "ZEROPAGE", "0000")]
        public void BadCommandLineIsRefused(String message, params String[] args)
        {
            // The first InlineData value is the message expected in the output; the rest are the
            // arguments being refused.
            Assert.False(new nlgen().processArgs(args));
            Assert.Contains(message, m_out.ToString());

            // The same arguments passed through GenerateNamelistFiles must write no .nl file at
            // all.
            new nlgen().GenerateNamelistFiles(args);
            Assert.Empty(Directory.GetFiles(".", "*.nl"));
        }

        [Fact]
        public void SegmentMissingFromMapAddsNoEntry()
        {
            // The map is overwritten so that main.o lists only ZEROPAGE and has no CODE offset.
            File.WriteAllText("game.map", "main.o:\n    ZEROPAGE          Offs=000000  Size=000001  Align=00001  Fill=0000\n");

            new nlgen().GenerateNamelistFiles(new[] { "-rom", "game.nes", "-nl", "7", "CODE", "C000", "-map", "game.map", "-lst", "main.lst" });

            Assert.Contains("Segment offset for segment CODE not available within .lst file main.lst.", m_out.ToString());
            // The namelist file is still created, but no entry is written to it.
            Assert.Empty(File.ReadAllLines("game.nes.7.nl"));
        }
    }
}
