/*
 * Checks local installation files against a CRC list downloaded from an update server, and
 * downloads again any file that is absent, unreadable or has a different checksum. Main fetches
 * the list and parses each line into three parallel arrays indexed by file number. It then walks
 * those arrays, hashes each local file with the nested Crc32 class and hands any mismatch to
 * CopyFile, which saves the download in data/temp/filecheck before copying it into place. LogFile
 * appends to a log in that same folder, so Main creates the folder before anything is logged.
 * Progress is drawn at fixed console rows 26 to 33.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace FileCheck
{
    class Program
    {
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// GetConsoleWindow supplies the handle that ShowWindow hides when the program runs in bg
        /// mode.
        /// </summary>
        [DllImport("kernel32.dll")] static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static void Main(string[] args)
        {
            string versString = "1.12";
            float spinner = 0.0f;
            bool debug = false;
            bool bg = false;

            IntPtr hWnd = GetConsoleWindow();

            // Only args[0] is examined. "logfile", "log" or "debug" turn logging on and "bg" hides
            // the window, so one argument cannot select both modes.
            if (args.Length > 0)
            {
                if ((args[0] == "logfile") || (args[0] == "log") || (args[0] == "debug"))
                    debug = true;

                if (args[0] == "bg")
                {
                    bg = true;
                    ShowWindow(hWnd, 0);        //hide
                }
            }

            int missingfiles = 0;
            int damagedfiles = 0;
            // The three parallel arrays share a capacity of 30000 entries, and index n in each
            // describes the same file. A list with more lines throws inside the download try block
            // and ends in its exit branch.
            string[] ffilenames = new string[30000];
            string[] ffilepaths = new string[30000];
            string[] fcrcs = new string[30000];
            int filecount = 0;
            string CurrPath = Directory.GetCurrentDirectory();

            Console.Clear();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.SetCursorPosition(0, 26);
            Console.Write("FileCheck V" + versString);

            try
            {
                // CreateDirectory also creates missing parent folders and succeeds if the folder
                // already exists. Any failure is reported as missing permission and the program
                // exits with code 1. The folder must exist before LogFile or CopyFile runs.
                Directory.CreateDirectory(CurrPath + "/data/temp/filecheck/");
            }
                catch (Exception e)
            {
                Console.Clear();
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("No access to data files. Run in admin mode! " );
                Console.ForegroundColor = ConsoleColor.White;
                Environment.Exit(1);
            }

            if (debug) LogFile("\nFileCheck started.\n");

            string infofile;

            infofile = "http://updates.example/ClientInstallation/ServerCRCs.dat";

            WebClient wc = new WebClient();

            try
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.SetCursorPosition(0, 28);
                Console.Write("Downloading files informations.");

                string s = wc.DownloadString(infofile);

                // Lines are split on "\n" only, so a list with Windows line endings leaves a
                // trailing "\r" on the last field of each line. That "\r" is removed when the CRC
                // is stored below.
                string[] chunks = s.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                filecount = 0;


                foreach (string line in chunks)
                {
                    // Each line is read as path;name;crc. RemoveEmptyEntries discards empty
                    // fields, which shifts later fields into earlier slots, and any field after
                    // the third is ignored.
                    string[] tags = line.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    int tagloop = 0;
                    foreach (String tag in tags)
                    {
                        switch (tagloop)
                        {
                            case 0:
                                ffilepaths[filecount] = tag;
                                break;
                            case 1:
                                ffilenames[filecount] = tag;

                                break;
                            case 2:
                                fcrcs[filecount] = tag.Replace("\r", "");
                                break;
                        }
                        tagloop++;
                    }
                    filecount++;
                }

            }
            catch (Exception e)
            {
                if (debug)  LogFile("Cannot download info file from server. ");
                Console.Clear();
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Cant download file from server, check your internet connection !!!" );
                Console.ForegroundColor = ConsoleColor.White;
                Environment.Exit(1);
            }


            for (int file = 0; file < filecount; file++)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                // The spinner advances 0.05 per file, and its integer part selects one of four
                // glyphs. The glyph therefore changes about every 20 files, and the cycle repeats
                // after about 80.
                spinner = spinner + 0.05f;
                if (spinner >= 4)
                {
                    spinner = 0;
                }
                Console.SetCursorPosition(0, 28);
                switch ((int)spinner)
                {
                    case 0:
                        Console.Write("Checking files integrity, please wait. -");
                        break;
                    case 1:
                        Console.Write("Checking files integrity, please wait. \\");
                        break;
                    case 2:
                        Console.Write("Checking files integrity, please wait. |");
                        break;
                    case 3:
                        Console.Write("Checking files integrity, please wait. /");
                        break;
                }
                Console.ForegroundColor = ConsoleColor.White;
                Console.SetCursorPosition(0, 30);
                Console.Write("file: " + file.ToString() + " of " + filecount.ToString());
                try
                {
                    string separator = "/";

                    // A path containing "root" is overwritten in the array with "/". The lookup
                    // then becomes CurrPath + "//" + name, and CopyFile later receives "/" as the
                    // path. Other paths are joined as they stand. For example, path "/data/x/" and
                    // name "a.dll" are checked at CurrPath + "//data/x/a.dll", while CopyFile
                    // writes to CurrPath + "/data/x/a.dll".
                    if (!ffilepaths[file].Contains("root"))
                    {
                        separator = "/";
                    }
                    else
                    {
                        ffilepaths[file] = "/";
                    }

                    if (File.Exists(CurrPath + separator + ffilepaths[file] + ffilenames[file]))
                    {
                        //get file CRC
                        Crc32 crc32 = new Crc32();
                        String hash = String.Empty;
                        using (FileStream fs = File.Open(CurrPath + separator + ffilepaths[file] + ffilenames[file], FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // ComputeHash reads the stream to its end and returns four bytes, most
                            // significant first. Writing each byte as two lowercase hex digits
                            // gives an eight-character string; for example, the content
                            // "123456789" yields "cbf43926".
                            foreach (byte b in crc32.ComputeHash(fs))
                            {
                                hash += b.ToString("x2").ToLower();
                            }
                        }

                        if (bg)
                        {
                            // In bg mode each hashed file adds a 2 ms pause on top of the 38 ms
                            // pause after every file, about 40 ms per file in total.
                            Thread.Sleep(2);
                        }
                        // The comparison is ordinal and case-sensitive, so CRCs in the list only
                        // match if they are written in lowercase hex.
                        if (string.Equals(hash, fcrcs[file]) == false)
                        {
                            if (debug) LogFile("Wrong CRC File: " + CurrPath + ffilepaths[file] + ffilenames[file] + " - " + file.ToString() + "/" + filecount.ToString());
                            damagedfiles = damagedfiles + 1;
                            CopyFile(file, ffilenames[file], ffilepaths[file], CurrPath, debug);
                        }
                        else
                        {
                            // The OK status is drawn only when the window is visible.
                            if (!bg)
                            {
                                Console.ForegroundColor = ConsoleColor.White;
                                Console.SetCursorPosition(0, 31);
                                Console.Write(new string(' ', Console.WindowWidth));
                                Console.SetCursorPosition(0, 31);
                                Console.Write(ffilepaths[file] + ffilenames[file]);
                                Console.ForegroundColor = ConsoleColor.Green;
                                Console.SetCursorPosition(0, 33);
                                Console.Write(new string(' ', Console.WindowWidth));
                                Console.SetCursorPosition(0, 33);
                                Console.Write("File OK");
                            }
                        }
                    }
                    else
                    {
                        missingfiles = missingfiles + 1;
                        if (debug) LogFile("Missing File: " + CurrPath + ffilepaths[file] + ffilenames[file] + " - " + file.ToString() + "/" + filecount.ToString());
                        CopyFile(file, ffilenames[file], ffilepaths[file], CurrPath, debug);
                    }
                }
                catch (Exception e)
                {
                    // Any exception while checking a file, such as a file locked against reading,
                    // is counted as missing and triggers a fresh download, the same as an absent
                    // file.
                    missingfiles = missingfiles + 1;
                    if (debug) LogFile("Missing File: " + CurrPath + ffilepaths[file] + ffilenames[file] + " - " + file.ToString() + "/" + filecount.ToString());
                    CopyFile(file, ffilenames[file], ffilepaths[file], CurrPath, debug);
                }

                if (bg)
                {
                    Thread.Sleep(38);
                }
            }
            Console.ForegroundColor = ConsoleColor.White;
            // The counts include files whose fresh download then failed, because they are
            // incremented before CopyFile runs.
            Console.WriteLine("\nFiles missing: " + missingfiles.ToString() + " , files damaged (OLD): " + damagedfiles.ToString());
            if (debug) LogFile("Files missing: " + missingfiles.ToString() + " , files damaged (OLD): " + damagedfiles.ToString());
        }

        /// <summary>
        /// Downloads one file into the temp folder and copies it over the local file. The URL and
        /// the destination are both built by appending path and then name directly, so the path is
        /// expected to start and end with "/". Failures are reported on the console and in the log
        /// but are not thrown. The method always returns true, so its caller cannot tell success
        /// from failure.
        /// </summary>
        public static bool CopyFile(int ffilenum, string ffilenames, string fpathnames, string CurrPath, bool debug)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.SetCursorPosition(0, 31);
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, 31);
            Console.Write("Updating file: " + fpathnames + ffilenames);



            string server = "http://updates.example/ClientInstallation"+fpathnames+ffilenames;
            WebClient wc = new WebClient();


            try
            {
                // Removes any leftover temp copy with the same name. Deleting a file that does not
                // exist does not throw, and other errors are ignored.
                File.Delete(CurrPath + "/data/temp/filecheck/" + ffilenames);
            }
            catch (Exception e) { }

            try
            {
                wc.DownloadFile(server, CurrPath + "/data/temp/filecheck/" + ffilenames);

                try
                {
                    try
                    {
                        // Makes sure the destination folder exists before the copy.
                        Directory.CreateDirectory(CurrPath + fpathnames);
                    }
                    catch (Exception e)
                    {
                    }

                    if (File.Exists(CurrPath + fpathnames + ffilenames))
                    {
                        try
                        {
                            // The existing file is removed first. If that deletion is denied it is
                            // only logged, and the overwriting Copy below may then fail and fall
                            // into the copy-error branch.
                            File.Delete(CurrPath + fpathnames + ffilenames);
                        }
                        catch (Exception e)
                        {
                            if (debug)  LogFile("Acess denied: " + fpathnames + ffilenames + " - " + ffilenum.ToString());
                        }
                    }
                         
                    try
                   {
                            File.Copy(CurrPath + "/data/temp/filecheck/" + ffilenames, CurrPath + fpathnames + ffilenames, true);
                            if (debug)  LogFile("File updated: " + fpathnames + ffilenames + " - " + ffilenum.ToString());

                            try
                            {
                                // The temp file is removed only after a successful copy. The catch
                                // for this step logs whether or not debug is set.
                                File.Delete(CurrPath + "/data/temp/filecheck/" + ffilenames);

                                Console.ForegroundColor = ConsoleColor.Green;
                                Console.SetCursorPosition(0, 33);
                                Console.Write(new string(' ', Console.WindowWidth));
                                Console.SetCursorPosition(0, 33);
                                Console.Write("File updated.");
                            }
                        catch (Exception r) { LogFile("Cannot delete file: " + CurrPath + fpathnames + ffilenames);LogFile("Exception caught " + r); }
                    }
                    catch (Exception t) {
                            if (debug)
                            {
                              LogFile("Cannot copy file: " + CurrPath + fpathnames + ffilenames);
                              LogFile("Exception caught " + t);
                            }

                          Console.ForegroundColor = ConsoleColor.Red;
                          Console.SetCursorPosition(0, 33);
                          Console.Write(new string(' ', Console.WindowWidth));
                          Console.SetCursorPosition(0, 33);
                          Console.Write("File error: ");
                    }
                    
                }
                catch (Exception e)
                {
                    // This handler logs unconditionally, unlike the outer download handler, which
                    // logs only in debug mode.
                    LogFile("Cannot download from server: " + server + " - " + ffilenum.ToString());
                    LogFile("Exception caught " + e);
                }
            }
            catch (Exception q) {
                // This branch is reached when DownloadFile throws, for example on an HTTP error or
                // a network failure. Nothing is copied into place.
                if (debug)
                {
                    LogFile("Cannot download from server: " + server + " - " + ffilenum.ToString());
                    LogFile("Exception caught " + q);  
                }

                Console.ForegroundColor = ConsoleColor.Red;
                Console.SetCursorPosition(0, 33);
                Console.Write(new string(' ', Console.WindowWidth));
                Console.SetCursorPosition(0, 33);
                Console.Write("File error ");
            }

            return true;
        }

        /// <summary>
        /// Recursively records the files under pathName into the given arrays and advances the
        /// shared ffilenum counter past each entry it writes. Any name containing ".crc", ".log" or
        /// ".rvf" anywhere is skipped. In folders whose path contains "data", every remaining file
        /// is recorded with that path. Elsewhere only names containing ".exe", ".dll", ".json" or
        /// ".pdb" are recorded, with an empty path. It always returns true, and it throws once the
        /// arrays are full.
        /// </summary>
        public static bool ListFolder(string pathName, ref int ffilenum, ref string[] ffilenames, ref string[] fpathnames)
        {
            DirectoryInfo d = new DirectoryInfo(pathName);
            foreach (FileInfo file in d.EnumerateFiles())
            {

                if (!(file.Name.Contains(".crc")) && !(file.Name.Contains(".log")) && !(file.Name.Contains(".rvf"))  )
                {

                    if (pathName.Contains("data"))
                    {
                        ffilenames[ffilenum] = file.Name;
                        fpathnames[ffilenum] = pathName;
                        ffilenum++;
                    }
                    else
                    {
                        if ((file.Name.Contains(".exe")) || (file.Name.Contains(".dll")) || (file.Name.Contains(".json")) || (file.Name.Contains(".pdb")))
                        {
                            ffilenames[ffilenum] = file.Name;
                            fpathnames[ffilenum] = "";
                            ffilenum++;
                        }

                    }
            }
            }
            foreach (DirectoryInfo subDir in d.EnumerateDirectories())
            {
                // Each subfolder is passed with a trailing "/" so its path can be put directly in
                // front of file names. Recursion happens after the folder's own files are listed,
                // depth first.
                ListFolder(subDir.FullName + "/", ref ffilenum, ref ffilenames, ref fpathnames);
            }

            

            return true;
        }

        /// <summary>
        /// Appends a timestamped line to FileCheck.log under data/temp/filecheck. The path is
        /// relative to the process's current directory, which is the directory Main read into
        /// CurrPath. Every error is swallowed, so logging never stops the check, and nothing is
        /// written if the folder is missing.
        /// </summary>
        public static void LogFile(string msg)
        {
                if (!File.Exists("data/temp/filecheck/FileCheck.log"))
                {
                    try
                    {
                        var myFile = File.Create("data/temp/filecheck/FileCheck.log");
                        myFile.Close();
                    }
                    catch { }
                }
                
                    try
                    {
                        // Each entry is DateTime.Now in the current culture's format, then " - ",
                        // then the message, then "\n".
                        File.AppendAllText("data/temp/filecheck/FileCheck.log", DateTime.Now.ToString() + " - " + msg + "\n");
                    }
                    catch { }
        }

        /// <summary>
        /// Implements a 32-bit CRC hash algorithm compatible with Zip etc.
        /// </summary>
        /// <remark>
        /// Crc32 should only be used for backward compatibility with older file formats
        /// and algorithms. It is not secure enough for new applications.
        /// If you need to call multiple times for the same data either use the HashAlgorithm
        /// interface or remember that the result of one Compute call needs to be ~ (XOR) before
        /// being passed in as the seed for the next Compute call.
        /// </remark>
        public sealed class Crc32 : System.Security.Cryptography.HashAlgorithm
        {
            /// <summary>
            /// The default constructor uses DefaultPolynomial and a seed with all bits set.
            /// </summary>
            public Crc32()
                : this(DefaultPolynomial, DefaultSeed)
            { }

            public Crc32(UInt32 polynomial, UInt32 seed)
            {
                // Big-endian machines are rejected when the object is constructed.
                if (!BitConverter.IsLittleEndian)
                    throw new System.PlatformNotSupportedException("Not supported on Big Endian processors");

                table = InitializeTable(polynomial);
                // The seed is kept separately so that Initialize can restart a hash. The hash
                // field holds the running register before it is complemented.
                this.seed = hash = seed;
            }

            public override void Initialize()
            {
                hash = seed;
            }

            protected override void HashCore(byte[] array, int ibStart, int cbSize)
            {
                // Each block continues from the previous register value, so a stream read in
                // chunks gives the same result as a single call.
                hash = CalculateHash(table, hash, array, ibStart, cbSize);
            }

            protected override byte[] HashFinal()
            {
                // The final value is the bitwise complement of the register, written most
                // significant byte first.
                byte[] hashBuffer = UInt32ToBigEndianBytes(~hash);
                this.HashValue = hashBuffer;
                return hashBuffer;
            }

            public override int HashSize { get { return 32; } }

            public static UInt32 Compute(byte[] buffer)
            {
                return Compute(DefaultSeed, buffer);
            }

            public static UInt32 Compute(UInt32 seed, byte[] buffer)
            {
                return Compute(DefaultPolynomial, seed, buffer);
            }

            public static UInt32 Compute(UInt32 polynomial, UInt32 seed, byte[] buffer)
            {
                // The static overloads return the complemented value as an integer. With the
                // defaults, "123456789" gives 0xCBF43926.
                return ~CalculateHash(InitializeTable(polynomial), seed, buffer, 0, buffer.Length);
            }

            private static UInt32[] InitializeTable(UInt32 polynomial)
            {
                // The table for the default polynomial is built once and cached in a static field.
                // Any other polynomial gets a new table on every call.
                if (polynomial == DefaultPolynomial && defaultTable != null)
                    return defaultTable;

                UInt32[] createTable = new UInt32[256];
                // Each entry is its index shifted right eight times, XORed with the polynomial
                // whenever a 1 bit drops off the bottom. This gives the table for processing bits
                // least-significant first.
                for (int i = 0; i < 256; i++)
                {
                    UInt32 entry = (UInt32)i;
                    for (int j = 0; j < 8; j++)
                        if ((entry & 1) == 1)
                            entry = (entry >> 1) ^ polynomial;
                        else
                            entry = entry >> 1;
                    createTable[i] = entry;
                }

                if (polynomial == DefaultPolynomial)
                    defaultTable = createTable;

                return createTable;
            }

            private static UInt32 CalculateHash(UInt32[] table, UInt32 seed, System.Collections.Generic.IList<byte> buffer, int start, int size)
            {
                UInt32 hash = seed;
                for (int i = start; i < start + size; i++)
                    hash = (hash >> 8) ^ table[buffer[i] ^ hash & 0xff];
                return hash;
            }

            private static byte[] UInt32ToBigEndianBytes(UInt32 uint32)
            {
                var result = BitConverter.GetBytes(uint32);

                // Reversing the little-endian bytes puts the most significant byte first, so
                // 0xCBF43926 becomes cb f4 39 26.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(result);

                return result;
            }

            public const UInt32 DefaultPolynomial = 0xedb88320;
            public const UInt32 DefaultSeed = 0xffffffff;

            /// <summary>
            /// InitializeTable fills this field the first time it needs the default polynomial.
            /// </summary>
            private static UInt32[] defaultTable;

            private readonly UInt32[] table;
            private readonly UInt32 seed;
            /// <summary>
            /// The running register, which HashCore updates and Initialize resets to the seed.
            /// </summary>
            private UInt32 hash;
        }
    }
}
