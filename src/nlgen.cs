/*
 * Turns .lst and .map files into address-to-name namelist files. GenerateNamelistFiles runs the
 * steps in a fixed order: processArgs fills the segment, namelist and lst dictionaries,
 * processMapFile records each lst file's segment offsets, processLstFile relocates listing
 * addresses and builds entries, and finally each namelist is written out. Each step reads the
 * dictionaries the previous step filled, so processLstFile must not run before processMapFile. A
 * listing line yields an entry only if its segment was named with -nl, the map gives that
 * segment's offset for that lst file, and the line has a comment or label.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;
using System.Collections.Generic;

namespace nlgen
{
    public class nlgen
    {
        /* Key is namelist index. E.g. 0, 1, 2, ... , ram. 
         * Value is a namelist file w/ entries. */
        private Dictionary<String, NamelistFile> m_namelistFiles;

        /* Key is segment name. Value is Segment object. */
        private Dictionary<String, Segment> m_segments;

        /* Key is the lst file name without its directory.
         * Value is the LstFile object holding the path to the lst file. */
        private Dictionary<String, LstFile> m_lstFiles;

        /* The map file we will be reading. */
        private String m_mapFile;

        /* This is for the output file name (w/o ext). */
        private String m_outputName;

        public nlgen()
        {
            m_namelistFiles = new Dictionary<String, NamelistFile>();
            m_segments = new Dictionary<String, Segment>();
            m_lstFiles = new Dictionary<String, LstFile>();
        }

        private bool isValidNamelistKey(String namelistKey)
        {
            // Accepts "ram" or any run of decimal digits, e.g. "0" or "07"; the key is used
            // verbatim in the output file name.
            Regex regex = new Regex("^(ram|[0-9]+)$");
            bool isValid = regex.IsMatch(namelistKey);
            return isValid;
        }

        private bool isValidSegmentName(String segmentName)
        {
            // Requires at least one letter, digit or underscore, so a segment name from -nl is
            // never empty.
            Regex regex = new Regex("^[a-zA-Z0-9_]+$");
            bool isValid = regex.IsMatch(segmentName);
            return isValid;
        }

        private bool isValidSegmentAddress(String segmentAddress)
        {
            // Exactly four hex digits, so the parsed base address lies between 0x0000 and 0xFFFF.
            Regex regex = new Regex("^[a-fA-F0-9]{4}$");
            bool isValid = regex.IsMatch(segmentAddress);
            return isValid;
        }

        private bool isValidFileName(String fileName)
        {
            // Accepts one or more components made of letters, digits, dot, underscore or hyphen,
            // each optionally followed by a single slash or backslash; "src/rom0.lst" passes,
            // while paths with spaces or a leading slash fail.
            Regex regex = new Regex(@"^([a-zA-Z0-9._-]+[/\\]{0,1})+$");
            bool isValid = regex.IsMatch(fileName);
            return isValid;
        }

        /// <summary>
        /// Walks the arguments once, and each recognized switch consumes its parameters by
        /// advancing i. Returns false on the first malformed -nl, -lst or -map switch, and
        /// otherwise true only when both -rom and -map were given. Unrecognized arguments are
        /// passed over without a message.
        /// </summary>
        public bool processArgs(String[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // -h prints usage and returns true at once, skipping the -rom and -map checks at
                // the end.
                if (args[i] == "-h")
                {
                    System.Console.WriteLine("nlgen, v. 1.0 by Jane Sample <jane.sample@example.com>");
                    System.Console.WriteLine();
                    System.Console.WriteLine("Usage:");
                    System.Console.WriteLine("-nl NAMELIST_KEY SEGMENT_NAME SEGMENT_ADDRESS ");
                    System.Console.WriteLine();
                    System.Console.WriteLine("This switch specifies a segment to fill a namelist file.");
                    System.Console.WriteLine("The NAMELIST_KEY can be ram or a decimal number.");
                    System.Console.WriteLine("The SEGMENT_NAME must exist in your project.");
                    System.Console.WriteLine("The SEGMENT_ADDRESS must be a 4 digit hexadecimal base address.");
                    System.Console.WriteLine();
                    System.Console.WriteLine("-lst NAMELIST_FILE_PATH");
                    System.Console.WriteLine();
                    System.Console.WriteLine("This switch specifies a namelist file to read.");
                    System.Console.WriteLine("It expects a relative path to the current directory.");
                    System.Console.WriteLine("You can specify as many lst files as you wish.");
                    System.Console.WriteLine();
                    System.Console.WriteLine("-map MAP_FILE_PATH");
                    System.Console.WriteLine();
                    System.Console.WriteLine("This switch specifies the map file to read. This switch is required.");
                    System.Console.WriteLine();
                    System.Console.WriteLine("-rom OUTPUT_FILE_PATH");
                    System.Console.WriteLine();
                    System.Console.WriteLine("This switch specifies the name of your ROM, e.g. game.nes.");
                    System.Console.WriteLine("This switch is required in order to generate the correct file names for the output namelist files.");
                    System.Console.WriteLine();
                    System.Console.WriteLine("Example usage:");
                    System.Console.WriteLine();
                    System.Console.WriteLine("Here is an example from my own game project:");
                    System.Console.WriteLine();
                    System.Console.WriteLine("nlgen -rom nomolos.nes -nl ram ZEROPAGE 0000 -nl ram STACK 0100 -nl ram BSS 0200 -nl 0 ROM0 8000 -nl 1 ROM1 8000 -nl 2 ROM2 8000 -nl 7 CODE C000 -map nomolos.map -lst src/nomolos.lst -lst src/nomolosLogic.lst -lst src/rom0.lst -lst src/rom1.lst -lst src/rom2.lst -lst src/chrrom0.lst -lst src/chrrom1.lst -lst src/chrrom2.lst -lst src/chrrom3.lst -lst src/loadLevelState.lst -lst src/playLevelState.lst -lst src/levelOutState.lst -lst src/levelInState.lst -lst src/gameOverState.lst -lst src/titleState.lst -lst src/map.lst -lst src/camera.lst -lst src/sprite.lst -lst src/entity.lst -lst src/controller.lst -lst src/sound.lst -lst src/geotests.lst -lst src/zp.lst -lst src/mapper.lst -lst src/ppu.lst -lst src/gameUIData.lst -lst src/levelDataIndex.lst");
                    return true;
                }

                if (args[i] == "-nl")
                {
                    // -nl needs three more arguments: the key, the segment name and the base
                    // address.
                    if (i + 3 < args.Length)
                    {
                        String namelistKey   = args[i + 1];
                        String segmentName   = args[i + 2];
                        int    baseAddress   = 0;

                        if (!isValidSegmentName(segmentName))
                        {
                            System.Console.WriteLine(String.Format("Segment name {0} is invalid.", segmentName));
                            return false;
                        }

                        if (!isValidSegmentAddress(args[i + 3]))
                        {
                            System.Console.WriteLine(String.Format("Segment address {0} is invalid. Must be a 4 digit hex number.", args[i + 3]));
                            return false;
                        }

                        // This parse cannot fail, because the text was just checked to be four hex
                        // digits; for example, "C000" gives 49152.
                        int.TryParse(args[i + 3], NumberStyles.HexNumber, null, out baseAddress);
                        
                        if (isValidNamelistKey(namelistKey))
                        {
                            // Several segments can share one key, but the NamelistFile is created
                            // only for the first, so all of their entries land in the same output
                            // file.
                            if (!m_namelistFiles.ContainsKey(namelistKey))
                            {
                                NamelistFile namelistFile = new NamelistFile();
                                m_namelistFiles.Add(namelistKey, namelistFile);
                            }

                            Segment segment = new Segment();
                            segment.BaseAddress = baseAddress;
                            segment.NamelistKey = namelistKey;
                            segment.Name = segmentName;
                            // Dictionary.Add throws ArgumentException if the same segment name is
                            // given with -nl twice.
                            m_segments.Add(segmentName, segment); 
                        }
                        else
                        {
                            System.Console.WriteLine("Namelist key invalid.");
                            return false;
                        }
                    }
                    else
                    {
                        System.Console.WriteLine("-nl switch expects three arguments.");
                        return false;
                    }

                    // Moves i to the last consumed parameter, so the loop's own increment lands on
                    // the next switch.
                    i += 3;
                }

                if (args[i] == "-lst")
                {
                    if (i + 1 < args.Length)
                    {
                        String fileName = args[i + 1];
                        if (isValidFileName(fileName))
                        {
                            // The file must exist when the arguments are parsed; it is opened only
                            // later, in processLstFile.
                            if (File.Exists(fileName))
                            {
                                if (!m_lstFiles.ContainsKey(fileName))
                                {
                                    // Keyed by the name without its directory, because
                                    // processMapFile builds its keys from object names in the map,
                                    // e.g. "rom0.o:" becomes "rom0.lst".
                                    String shortName = Path.GetFileName(fileName);
                                    m_lstFiles[shortName] = new LstFile();
                                    m_lstFiles[shortName].FileName = fileName;
                                }
                            }
                            else
                            {
                                System.Console.WriteLine(String.Format(".lst file {0} does not exist.", fileName));
                                return false;
                            }
                        }
                        else
                        {
                            System.Console.WriteLine(String.Format(".lst file {0} is an invalid file name.", fileName));
                            return false;
                        }
                    }
                    else
                    {
                        System.Console.WriteLine("-lst switch expects one argument.");
                        return false;
                    }

                    i += 1;
                }

                if (args[i] == "-map")
                {
                    if (i + 1 < args.Length)
                    {
                        if (isValidFileName(args[i + 1]))
                        {
                            if (File.Exists(args[i + 1]))
                            {
                                // A later -map replaces an earlier one, so only the last map file
                                // is read.
                                m_mapFile = args[i + 1];
                            }
                            else
                            {
                                System.Console.WriteLine(".map file {0} does not exist.", args[i + 1]);
                                return false;
                            }
                        }
                        else
                        {
                            System.Console.WriteLine(".map file {0} is an invalid file name.", args[i + 1]);
                            return false;
                        }
                    }
                    else
                    {
                        System.Console.WriteLine("-map switch expects one argument.");
                        return false;
                    }

                    i += 1;
                }

                if (args[i] == "-rom")
                {
                    if (i + 1 < args.Length)
                    {
                        // Used as the output prefix: "game.nes" with key "ram" yields
                        // "game.nes.ram.nl".
                        m_outputName = args[i + 1];
                        if (!isValidFileName(m_outputName))
                        {
                            System.Console.WriteLine(String.Format("Output name {0} is an invalid file name.", m_outputName));
                            return false;
                        }
                    }
                    else
                    {
                        System.Console.WriteLine("-rom switch expects one argument.");
                    }

                    i += 1;
                }
            } // End of for arguments

            // Both missing switches are reported before returning, not just the first.
            bool isInvalid = false;
            if (m_outputName == null)
            {
                System.Console.WriteLine("You must specify the name of your rom with -rom ROM_FILE_NAME.");
                isInvalid = true;
            }

            if (m_mapFile == null)
            {
                System.Console.WriteLine("You must specify the name of your map file with -map MAP_FILE_NAME.");
                isInvalid = true;
            }

            return !isInvalid;
        }

        /// <summary>
        /// Scans the map file line by line and remembers the most recent object-file line, so each
        /// segment line that follows stores its offset in that file's LstFile. Returns false only
        /// when no map file was set.
        /// </summary>
        public bool processMapFile()
        {
            if (m_mapFile == null)
                return false;

            StreamReader sr = new StreamReader(m_mapFile);
            // Holds the current lst key; it stays empty until the first object-file line sets it,
            // and it carries over to the segment lines that follow.
            String fileName = "";

            while (!sr.EndOfStream)
            {
                String line = sr.ReadLine();
                // A line can match in one of two ways: "name.o:" anywhere in it fills the file
                // group, or four spaces, a segment name, and six-digit hex Offs and Size values
                // fill the segment and offset groups. For example, "    ROM0  Offs=000120
                // Size=000400" records offset 0x120 for ROM0.
                Regex regex = new Regex(@"(?<file>[a-zA-Z0-9_.-]+).o:| {4}(?<segment>[a-zA-Z0-9_]*) *Offs *= *(?<offset>[0-9a-fA-F]{6}) +Size *= *[0-9a-fA-F]{6}");

                int fileGroupNum = regex.GroupNumberFromName("file");
                int segmentGroupNum = regex.GroupNumberFromName("segment");
                int offsetGroupNum = regex.GroupNumberFromName("offset");

                Match match = regex.Match(line);

                Group fileGroup = match.Groups[fileGroupNum];
                Group segmentGroup = match.Groups[segmentGroupNum];
                Group offsetGroup = match.Groups[offsetGroupNum];

                if (match.Success)
                {
                    if (fileGroup.Success)
                    {
                        // ".o" is replaced by ".lst" so the name can be looked up in m_lstFiles,
                        // whose keys omit directories.
                        fileName = fileGroup.Value + ".lst";
                    }

                    // Offsets are recorded only for lst files given with -lst; segments of other
                    // object files are ignored.
                    if (segmentGroup.Success && offsetGroup.Success && m_lstFiles.ContainsKey(fileName))
                    {
                        int offset = 0;
                        
                        // Six hex digits always parse, giving offsets up to 0xFFFFFF.
                        if (int.TryParse(offsetGroup.Value, NumberStyles.HexNumber, null, out offset))
                        {
                            m_lstFiles[fileName].addSegmentOffset(segmentGroup.Value, offset);
                        }
                    }
                }
            }
            
            sr.Close();        
            return true;
        }

        /// <summary>
        /// Reads one lst file and follows .segment lines to know the current segment. For each
        /// address line in a -nl segment, it adds or extends the NamelistEntry at the relocated
        /// address in that segment's namelist. The LstFile is looked up by fileName, which must be
        /// a key of m_lstFiles, and the method returns true once the whole file is read.
        /// </summary>
        public bool processLstFile(String fileName, LstFile lstFile)
        {
            StreamReader sr = new StreamReader(m_lstFiles[fileName].FileName);
            // The current segment carries over from line to line; it starts empty, so lines before
            // the first .segment line are skipped, since no -nl segment name can be empty.
            String segmentName = "";

            while (!sr.EndOfStream)
            {
                String line = sr.ReadLine();
                // A matching line starts with a six-digit hex address, "r ", a digit and 15 more
                // characters. The rest is a comment alone, a three-letter instruction followed by
                // a comment, a "name:" label, a ".proc name" label, or a .segment "NAME" line.
                // Both comment forms share one group name, as do both label forms. An instruction
                // line with no comment and no label does not match, so it creates no entry.
                Regex regex = new Regex(@"(?<address>[0-9a-fA-F]{6})r [0-9].{15}(( *(?<comment>;.*)| +[a-zA-Z]{3} +.*(?<comment>;.*))|(((?<label>[a-zA-Z0-9_]*:)|(?<label>\.proc [a-zA-Z0-9_]*))|\.segment ""(?<segment>.*)""))");

                int addressGroupNum = regex.GroupNumberFromName("address");
                int commentGroupNum = regex.GroupNumberFromName("comment");
                int segmentGroupNum = regex.GroupNumberFromName("segment");
                int labelGroupNum = regex.GroupNumberFromName("label");

                Match match = regex.Match(line);

                Group addressGroup = match.Groups[addressGroupNum];
                Group commentGroup = match.Groups[commentGroupNum];
                Group segmentGroup = match.Groups[segmentGroupNum];
                Group labelGroup = match.Groups[labelGroupNum];

                if (match.Success)
                {
                    if (segmentGroup.Success)
                    {
                        segmentName = segmentGroup.Value;
                    }

                    /* The line that we read is interesting if it has a segment we want */ 
                    if (m_segments.ContainsKey(segmentName))
                    {
                        if (addressGroup.Success)
                        {
                            String addressString = addressGroup.Value;
                            int address = 0;

                            // This lookup cannot fail, because processArgs added every key in
                            // m_segments together with its namelist key in m_namelistFiles.
                            NamelistFile namelistFileRef = m_namelistFiles[m_segments[segmentName].NamelistKey];

                            if (int.TryParse(addressString, NumberStyles.HexNumber, null, out address))
                            {
                                // Without a map offset for this segment in this file the address
                                // cannot be relocated, so the line is only reported.
                                if (m_lstFiles[fileName].containsSegmentOffset(segmentName))
                                {
                                    /* Relocate the address by the segment base
                                     * address and the segment offset from the map file */
                                    address += m_segments[segmentName].BaseAddress;
                                    // For example, listing address 000010 in ROM0 with base 8000
                                    // and map offset 000120 gives 0x10 + 0x8000 + 0x120 = 0x8130.
                                    address += m_lstFiles[fileName].getSegmentOffset(segmentName);
                                    
                                    /* Do we need a new Namelist entry */
                                    if (commentGroup.Success || labelGroup.Success)
                                    {
                                        // Entries are created only for lines with a comment or
                                        // label; later lines at the same address add to the
                                        // existing entry, so a label line and a commented
                                        // instruction line at one address combine.
                                        if (!namelistFileRef.NamelistEntries.ContainsKey(address))
                                        {
                                            NamelistEntry namelistEntryRef = new NamelistEntry();
                                            namelistEntryRef.Address = address;
                                            namelistFileRef.NamelistEntries.Add(address, namelistEntryRef);
                                        }
                                    }
                                    
                                    /* Do we have a comment? */
                                    if (commentGroup.Success)
                                    {
                                        String comment = commentGroup.Value;
                                        
                                        // The comment keeps its leading semicolon.
                                        namelistFileRef.NamelistEntries[address].Comments.Add(comment);
                                    }

                                    /* Do we have a label? */
                                    if (labelGroup.Success)
                                    {
                                        String label = labelGroup.Value;
                                        NamelistEntry entry = namelistFileRef.NamelistEntries[address];
                                        // Name starts null, so the first label gets a leading
                                        // space: "reset:" becomes " reset:", and a second label at
                                        // the same address gives " reset: main:". Labels keep
                                        // their colon or their ".proc " prefix.
                                        entry.Name = entry.Name + " " + label;
                                    }
                                }
                                else
                                {
                                    System.Console.WriteLine("Segment offset for segment {0} not available within .lst file {1}.", segmentName, fileName);
                                }
                            }
                        }
                    }
                }
            }

            sr.Close();
            return true;
        }

        /// <summary>
        /// Runs the whole pipeline; if argument parsing or map reading fails, no lst file is read
        /// and no output is written.
        /// </summary>
        public void GenerateNamelistFiles(String[] args)
        {
            bool processed = false;
            // Short-circuit order matters here: processMapFile runs only after processArgs has
            // succeeded and set m_mapFile and the lst keys it matches against.
            if (processArgs(args) && processMapFile())
            {
                System.Console.WriteLine(String.Format("Successfully processed map file: {0}", m_mapFile));
                processed = true;
            }

            if (processed)
            {
                /* Now that we have fully filled the hashtables,
                 * we can process the LST files specified by key
                 * as LstFile objects. We will also use our hashtables
                 * to create and fill namelist files.
                 */
                foreach (KeyValuePair<String, LstFile> kv in m_lstFiles)
                {
                    // Each lst file adds to the shared namelists, so entries from several files
                    // can meet at one address.
                    if (processLstFile(kv.Key, kv.Value))
                    {
                        System.Console.WriteLine(String.Format("Successfully processed lst file: {0}", kv.Key));
                    }
                }

                /* We are now ready to write our namelist files. */
                foreach (KeyValuePair<String, NamelistFile> kv in m_namelistFiles)
                {
                    // For example, output name "game.nes" and key "0" give "game.nes.0.nl"; a key
                    // given with -nl still gets a file even if no entry was found for it.
                    String outputName = m_outputName + "." + kv.Key + ".nl";
                    System.Console.WriteLine(String.Format("Now writing namelist file: {0}", outputName));

                    StreamWriter sw = new StreamWriter(outputName);
                    NamelistFile namelistFile = kv.Value;

                    /* Write the .nl file line by line */
                    foreach (KeyValuePair<int, NamelistEntry> kv2 in namelistFile.NamelistEntries)
                    {
                        NamelistEntry namelistEntry = kv2.Value;

                        // There are three layouts: no comments gives "$8130#name#", one comment is
                        // written inline, and several comments give "..." in the comment field
                        // followed by one line per comment prefixed with a backslash. Addresses
                        // are printed as at least four uppercase hex digits.
                        if (namelistEntry.Comments.Count == 0)
                        {
                            // Name is null for comment-only entries, and String.Format prints null
                            // as empty text, e.g. "$8130##".
                            String line = String.Format("${0:X4}#{1}#", namelistEntry.Address, namelistEntry.Name);
                            sw.WriteLine(line);
                        }
                        if (namelistEntry.Comments.Count == 1)
                        {
                            String line = String.Format("${0:X4}#{1}#{2}", namelistEntry.Address, namelistEntry.Name, namelistEntry.Comments[0]);
                            sw.WriteLine(line);
                        }
                        if (namelistEntry.Comments.Count > 1)
                        {
                            String line = String.Format("${0:X4}#{1}#...", namelistEntry.Address, namelistEntry.Name);
                            sw.WriteLine(line);
                            foreach (String comment in namelistEntry.Comments)
                            {
                                sw.WriteLine(String.Format(@"\{0}", comment));
                            }
                        }
                    }

                    sw.Close();
                }
            }
        }
    }
}
