/*
 * Command-line converter that decodes an input file through an NlsEncoding built from an NLS file
 * and writes the result as text. Main parses the arguments with a small state machine, resolves
 * the NLS path, reads the whole input with that encoding and writes the output file.
 * GenerateTestStream builds a stream of the code units that survive an encode-then-decode round
 * trip through a given encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

namespace NLS950
{
    class Program
    {
        /// <summary>
        /// Encodes code units 0 to 65534 as one array, decodes the bytes back and keeps each char
        /// whose decoded value at the same index equals the original, then writes the kept chars
        /// through the same encoding. The writer leaves the stream open and the position is rewound
        /// so the caller reads it from the start.
        /// </summary>
        private static MemoryStream GenerateTestStream(Encoding encoding)
        {
            var stream = new MemoryStream(65535 + 65535);
            using (var bw = new BinaryWriter(stream, encoding, true))
            {
                var arr = new List<char>(65535);
                var str = new char[65535];
                for (int i = 0; i < 65535; i++)
                {
                    str[i] = (char)i;
                }
                var by = encoding.GetBytes(str);
                var ch = encoding.GetChars(by);
                for (int i = 0; i < 65535; i++)
                {
                    if (ch[i] == i)
                        arr.Add((char)i);
                }

                bw.Write(arr.ToArray());
            }
            stream.Position = 0;
            return stream;
        }

        private static void PrintHelp()
        {
            Console.WriteLine("MultiByteToUnicode: Convert MutliByte files to Unicode via custom NLS file.");
            Console.WriteLine();
            Console.WriteLine("    Usage: MultiByteToUnicode.exe input [-nls nls_path] [-out output]");
            Console.WriteLine("               input                        Input file path.");
            Console.WriteLine("               -nls nls_path     (Optional) Specify custom NLS file.");
            Console.WriteLine("                                                Default: c_950.nls");
            Console.WriteLine("               -out output       (Optional) Specify output file path.");
            Console.WriteLine("                                                Default: input.utf16.txt");
            Console.WriteLine("               -h, -help, -?                Display this help message.");
        }

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Program.PrintHelp();
                return;
            }

            // 0 expects a flag or the input path, 1 expects the value after -nls and 2 the value
            // after -out; each value returns the state to 0.
            int state = 0;
            string inputPath = null;
            string nlsPath = null;
            string outputPath = null;
            foreach (var arg in args)
            {
                switch (state)
                {
                    case 0: // beginning of argument part
                        if (arg.StartsWith("-"))
                        {
                            switch (arg)
                            {
                                case "-nls":
                                    state = 1;
                                    break;
                                case "-out":
                                    state = 2;
                                    break;
                                // Any other flag, including -h, -help and -?, prints the help and
                                // stops.
                                default:
                                    Program.PrintHelp();
                                    return;
                            }
                        }
                        else
                        {
                            if (inputPath == null)
                                inputPath = arg;
                            else
                            {
                                Console.WriteLine("ERROR: Two input files? Maybe you need to double-quote your path if it contains spaces.");
                                return;
                            }
                        }
                        break;

                    case 1: // -nls
                        if (nlsPath == null)
                            nlsPath = arg;
                        else
                        {
                            Console.WriteLine("ERROR: Two NLS files? Maybe you need to double-quote your path if it contains spaces.");
                            return;
                        }
                        state = 0;
                        break;

                    case 2: // -out
                        if (outputPath == null)
                            outputPath = arg;
                        else
                        {
                            Console.WriteLine("ERROR: Two output paths? Maybe you need to double-quote your path if it contains spaces.");
                            return;
                        }
                        state = 0;
                        break;
                }
            }

            // A trailing -nls or -out with no value leaves its path null, so the defaults below
            // still apply.
            if (inputPath == null)
            {
                Console.WriteLine("ERROR: Input file is required.");
                return;
            }

            if (nlsPath == null)
            {
                // find c_950.nls in current folder or assembly folder
                if (File.Exists("c_950.nls"))
                {
                    nlsPath = "c_950.nls";
                }
                else
                {
                    var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var nlsPathInTheFolder = Path.Combine(assemblyFolder, "c_950.nls");
                    if (File.Exists(nlsPathInTheFolder))
                    {
                        nlsPath = nlsPathInTheFolder;
                    }
                    else
                    {
                        Console.WriteLine("ERROR: Can't find c_950.nls. Maybe you want to specify a custom NLS file via -nls nls_path.");
                        return;
                    }
                }
            }

            var encoding = new NlsEncoding(nlsPath ?? "c_950.nls");
            // ReadAllText decodes through a StreamReader, which uses the decoder from GetDecoder,
            // so lead bytes split across read buffers are still paired; a byte order mark at the
            // start of the file would switch it to the marked encoding instead.
            var result = File.ReadAllText(inputPath, encoding);

            // Example: input data.txt gives data.utf16.txt; an input with no extension, such as
            // data, gives data.utf16.
            outputPath = outputPath ?? Path.ChangeExtension(inputPath, ".utf16" + Path.GetExtension(inputPath));
            File.WriteAllText(outputPath, result);

            Console.WriteLine("Conversion completed. Output file: " + outputPath);
        }
    }
}
