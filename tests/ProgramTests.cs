/*
 * Runs the program's entry point end to end on an input and a table written to a fresh temporary
 * folder, checking console messages and the converted files. Run swaps Console.Out for a
 * StringWriter around each call so messages can be asserted on. The files come from
 * NlsEncodingTests, so a successful conversion must yield its Text.
 */
using System;
using System.IO;
using NLS950;
using Xunit;

namespace NLS950.Tests
{
    /// <summary>
    /// Runs Program.Main through the entry point. These tests change the console and the current
    /// folder, so they stay in this one class and don't run in parallel with each other.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string oldFolder = Directory.GetCurrentDirectory();
        private readonly string input;
        private readonly string table;

        public ProgramTests()
        {
            input = Path.Combine(folder, "in.txt");
            File.WriteAllBytes(input, NlsEncodingTests.Bytes);
            table = Path.Combine(folder, "table.nls");
            File.WriteAllBytes(table, NlsEncodingTests.Table());
        }

        public void Dispose()
        {
            // Restored before the delete, since a test may have made the temporary folder current.
            Directory.SetCurrentDirectory(oldFolder);
            Directory.Delete(folder, true);
        }

        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The args array is wrapped as the single argument so reflection passes it as
                // Main's string[] instead of spreading it as the parameter list.
                typeof(NlsEncoding).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // In finally so a throwing Main doesn't leave later output captured.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void ConvertsWithNlsTableBesideInput()
        {
            Assert.Contains("Conversion completed", Run(input, "-nls", table));
            // Without -out the output is written beside the input as in.utf16.txt.
            Assert.Equal(NlsEncodingTests.Text, File.ReadAllText(Path.Combine(folder, "in.utf16.txt")));
        }

        [Fact]
        public void ConvertsToOutPath()
        {
            var output = Path.Combine(folder, "out.txt");
            Assert.Contains("Output file: " + output, Run(input, "-nls", table, "-out", output));
            Assert.Equal(NlsEncodingTests.Text, File.ReadAllText(output));
        }

        [Fact]
        public void FindsDefaultTableInCurrentFolderOrBesideExecutable()
        {
            Directory.SetCurrentDirectory(folder);
            var output = Path.Combine(folder, "in.utf16.txt");
            var beside = Path.Combine(Path.GetDirectoryName(typeof(NlsEncoding).Assembly.Location), "c_950.nls");
            // A table beside the test assembly, used while the current folder has none; deleted in
            // finally so later steps and tests don't find it.
            File.Copy(table, beside);
            try
            {
                Run(input);
            }
            finally
            {
                File.Delete(beside);
            }
            Assert.Equal(NlsEncodingTests.Text, File.ReadAllText(output));
            File.Delete(output);

            // With neither copy present the run reports the missing table and writes no output.
            Assert.Contains("ERROR: Can't find c_950.nls", Run(input));
            Assert.False(File.Exists(output));

            // The relative path lands in the current, temporary folder, which Dispose removes.
            File.Copy(table, "c_950.nls");
            Run(input);
            Assert.Equal(NlsEncodingTests.Text, File.ReadAllText(output));
        }

        [Fact]
        public void PrintsHelp()
        {
            Assert.Contains("Usage: MultiByteToUnicode.exe input [-nls nls_path] [-out output]", Run());
            Assert.Contains("Usage: MultiByteToUnicode.exe", Run("-h"));
        }

        [Fact]
        public void ReportsArgumentErrors()
        {
            Assert.Contains("ERROR: Two input files?", Run("a.txt", "b.txt"));
            // A -nls option with its path but no other argument leaves no input file.
            Assert.Contains("ERROR: Input file is required.", Run("-nls", table));
            Assert.Contains("ERROR: Two NLS files?", Run("a.txt", "-nls", "a.nls", "-nls", "b.nls"));
            Assert.Contains("ERROR: Two output paths?", Run("a.txt", "-out", "a", "-out", "b"));
        }
    }
}
