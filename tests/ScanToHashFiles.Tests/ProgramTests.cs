using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace ScanToHashFiles.Tests
{
    // One class, so the tests that share the list beside the program run one after another.
    public class ProgramTests
    {
        private static readonly string HashFile = Path.Combine(AppContext.BaseDirectory, "ConsistencyInfo.hash");

        private static (string Output, int ExitCode) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ScanToHashFiles.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child
                // process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }

        private static string MakeFolder(params string[] files)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in files)
            {
                string path = Path.Combine(folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "content of " + file);
            }
            return folder;
        }

        [Fact]
        public void ScansFolderIntoListSkippingArchives()
        {
            string folder = MakeFolder("top.txt", Path.Combine("a", "b", "c", "deep.txt"), "noext", "x.ZIP", "y.rar", "z.Bak", "locked.txt");
            // An earlier list is written first, so the exact three-line match below shows the run
            // replaces it rather than appending.
            File.WriteAllText(HashFile, "earlier list\n");

            // Holding locked.txt open with no sharing makes the program's read of it fail, so it
            // must print a read error and leave that file out of the list.
            FileStream locked = new FileStream(Path.Combine(folder, "locked.txt"), FileMode.Open, FileAccess.Read, FileShare.None);
            // ArgumentList passes the quote characters through literally, so the folder arrives
            // wrapped in quotes.
            var (output, exitCode) = Run("\"" + folder + "\"");
            locked.Dispose();

            // Each expected line is the lowercase SHA-1 hex, a tab, then the path relative to the
            // folder. Archive extensions in any letter case are left out. Both sides are sorted,
            // so the scan order does not matter.
            string[] expected = new[] { "top.txt", Path.Combine("a", "b", "c", "deep.txt"), "noext" }
                .Select(file => Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(Path.Combine(folder, file)))) + "\t" + file)
                .OrderBy(line => line, StringComparer.Ordinal).ToArray();
            Assert.Equal(expected, File.ReadAllLines(HashFile).OrderBy(line => line, StringComparer.Ordinal));
            Assert.Contains("Error reading file: ", output);
            Assert.Contains("Done....", output);
            Assert.Contains("Closing the program in 1 seconds...", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void NoArgumentPrintsTitleAndEnds()
        {
            var (output, exitCode) = Run();

            Assert.Equal(new[] { "Cuu Chau 9Dragons Server", "Scan And Hash Files | Write by Tran Minh Duc" },
                output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void MissingFolderWritesNoListButCountsDown()
        {
            File.Delete(HashFile);

            var (output, exitCode) = Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

            Assert.Contains("Caculating....", output);
            Assert.DoesNotContain("Done....", output);
            Assert.Contains("Closing the program in 3 seconds...", output);
            Assert.False(File.Exists(HashFile));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void UnwritableListPrintsErrorThenDone()
        {
            File.Delete(HashFile);
            // A directory at the list's path makes saving the list fail.
            Directory.CreateDirectory(HashFile);
            try
            {
                var (output, exitCode) = Run(MakeFolder("file.txt"));

                int error = output.IndexOf("Error saving file: ");
                Assert.True(error >= 0, output);
                // The save error is reported and the run still reaches "Done....".
                Assert.True(output.IndexOf("Done....") > error, output);
                Assert.Equal(0, exitCode);
            }
            finally
            {
                // Removing the directory lets the other tests write the list again.
                Directory.Delete(HashFile);
            }
        }
    }
}
