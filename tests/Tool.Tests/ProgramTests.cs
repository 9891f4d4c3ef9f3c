/*
 * Tests the isoavdpcopy tool end to end by running its entry point in-process and capturing what
 * it prints to the console. Each test builds a zero-filled image of 2048-byte sectors in a
 * temporary directory, with small descriptor tags written at chosen sectors. It then checks the
 * printed messages and the image bytes left on disk.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace QUAVIRA.Tools.ISOAVDPCopy.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory, which
        /// Dispose deletes recursively.
        /// </summary>
        DirectoryInfo _dir = Directory.CreateTempSubdirectory();

        public void Dispose()
        {
            _dir.Delete(true);
        }

        // Starts the tool as `isoavdpcopy <args>` would and returns what it printed.
        static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);

            try
            {
                // The args array is wrapped in an object array because Invoke passes one element
                // per parameter of Main.
                Assembly.Load("isoavdpcopy").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring the console in finally keeps later output away from the discarded
                // writer even if the entry point throws.
                Console.SetOut(console);
            }

            return output.ToString();
        }

        // Writes an image of zeros with a descriptor tag 2, version 2 at each sector given.
        string Image(int sectors, params (int Sector, int ExtentLength, int ExtentLocation)[] tags)
        {
            // For example, 300 sectors give a file of 614400 bytes.
            byte[] image = new byte[sectors * 2048];

            foreach (var tag in tags)
            {
                int at = tag.Sector * 2048;
                image[at] = 2;
                image[at + 2] = 2;
                // BitConverter writes in machine byte order, which places the lowest byte at
                // offset 16 on little-endian hosts.
                BitConverter.GetBytes(tag.ExtentLength).CopyTo(image, at + 16);
                BitConverter.GetBytes(tag.ExtentLocation).CopyTo(image, at + 20);
            }

            string path = Path.Combine(_dir.FullName, "image.iso");
            File.WriteAllBytes(path, image);
            return path;
        }

        [Fact]
        public void NoArgumentShowsUsage()
        {
            string output = Run();

            Assert.Contains("Windows 7 ISO AVDP Copy Tool v0.1", output);
            Assert.Contains("Usage:" + Environment.NewLine + "isoavdpcopy <iso file>", output);
        }

        [Fact]
        public void RefusesMissingFile()
        {
            Assert.Contains("ERROR: Specified ISO does not exist.", Run(Path.Combine(_dir.FullName, "none.iso")));
        }

        [Theory]
        [InlineData(true, 0x8000, "ERROR: Specified ISO is read-only.")]
        [InlineData(false, 0x8001, "System.IO.IOException: Failed to locate AVDP in acceptable range of bytes.")]
        public void RefusesImageAndLeavesItUnchanged(bool readOnly, int extentLength, string error)
        {
            // The two cases differ only by one in extent length, and each should fail without
            // changing the file.
            string path = Image(300, (256, extentLength, 32));
            byte[] before = File.ReadAllBytes(path);
            new FileInfo(path).IsReadOnly = readOnly;

            Assert.Contains(error, Run(path));
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void CopiesAVDPNearestTheEndToLastSector()
        {
            string path = Image(600, (256, 0x8000, 32), (344, 0x10000, 48));
            byte[] avdp = File.ReadAllBytes(path).AsSpan(344 * 2048, 32).ToArray();

            Assert.Contains("> Copy successful.", Run(path));

            byte[] after = File.ReadAllBytes(path);
            Assert.Equal(600 * 2048, after.Length);
            // The final sector starts at 599 × 2048 = 1226752, and it must hold the first 32 bytes
            // of the tag at sector 344.
            Assert.Equal(avdp, after.AsSpan(after.Length - 2048, 32).ToArray());
        }
    }
}
