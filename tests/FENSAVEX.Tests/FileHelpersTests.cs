using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using FENSAVEX.Core;
using Xunit;

namespace FENSAVEX.Tests
{
    /// <summary>
    /// Duplicate detection by content, history compression and the version check, on files the
    /// tests write.
    /// </summary>
    public class FileHelpersTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder. Dispose
        /// deletes that folder with its contents.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "fensavex-tests-" + Guid.NewGuid().ToString("N"));

        public FileHelpersTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteFile(string name, byte[] content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        private static byte[] Pattern(int length, int seed)
        {
            byte[] bytes = new byte[length];
            // A fixed seed gives the same bytes on every call, so equal seeds make files with
            // identical content.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void HashCodeTellsSameContentFromDifferentContent()
        {
            HashCodeCompare compare = new HashCodeCompare();
            string a = WriteFile("a.bin", Pattern(3000, 1));
            string b = WriteFile("b.bin", Pattern(3000, 1));
            string c = WriteFile("c.bin", Pattern(3000, 2));

            Assert.Equal(compare.GetHashCode(a), compare.GetHashCode(b));
            Assert.NotEqual(compare.GetHashCode(a), compare.GetHashCode(c));
            // A readable file gives a 59-character hash. A missing file gives an empty string
            // rather than an exception.
            Assert.Equal(59, compare.GetHashCode(a).Length);
            Assert.Equal("", compare.GetHashCode(Path.Combine(folder, "missing.bin")));
        }

        [Fact]
        public void PreCodeComparesWholeSmallFilesAndSamplesOfLargeOnes()
        {
            HashCodeCompare compare = new HashCodeCompare();
            string small = WriteFile("small.bin", Pattern(1000, 1));
            string smallOther = WriteFile("small2.bin", Pattern(1000, 2));
            // A 1000-byte file is smaller than one 2048-byte sample, so its whole content decides
            // the code.
            Assert.Equal(compare.GetPreCode(small, 5, 2048), compare.GetPreCode(WriteFile("small3.bin", Pattern(1000, 1)), 5, 2048));
            Assert.NotEqual(compare.GetPreCode(small, 5, 2048), compare.GetPreCode(smallOther, 5, 2048));

            // Over five times the sample size, only the five 2048-byte samples count: a change
            // inside the first sample shows, a change between samples does not.
            byte[] large = Pattern(200000, 3);
            string largeFile = WriteFile("large.bin", large);
            byte[] insideSample = (byte[])large.Clone();
            insideSample[100] ^= 0xFF;
            byte[] betweenSamples = (byte[])large.Clone();
            betweenSamples[10000] ^= 0xFF;
            Assert.NotEqual(compare.GetPreCode(largeFile, 5, 2048), compare.GetPreCode(WriteFile("inside.bin", insideSample), 5, 2048));
            Assert.Equal(compare.GetPreCode(largeFile, 5, 2048), compare.GetPreCode(WriteFile("between.bin", betweenSamples), 5, 2048));

            // A missing file gives null here, unlike GetHashCode's empty string.
            Assert.Null(compare.GetPreCode(Path.Combine(folder, "missing.bin"), 5, 2048));
        }

        [Fact]
        public void CompressedHistoryDecompressesToTheOriginalBytes()
        {
            byte[] original = Encoding.ASCII.GetBytes(new string('x', 5000) + "history" + new string('y', 777));
            string source = WriteFile("history.sqlite", original);
            string packed = Path.Combine(folder, "history");
            string unpacked = Path.Combine(folder, "restored.sqlite");

            Compress.CompressFile(source, packed);
            Compress.DecompressFile(packed, unpacked);

            // The long runs of x and y make the packed file smaller. Random bytes might not shrink
            // at all.
            Assert.True(new FileInfo(packed).Length < original.Length);
            Assert.Equal(original, File.ReadAllBytes(unpacked));
        }

        private static string VersionXml(string number)
        {
            return "<?xml version=\"1.0\"?><Version><Number>" + number + "</Number><Description>Fixes</Description></Version>";
        }

        [Fact]
        public void VersionCheckOffersOnlyANewerVersion()
        {
            // The constructor starts its own check at once; it reads an older version, so it
            // shows nothing. Wait for it before reading the test's own versions.
            string feed = WriteFile("version.xml", Encoding.UTF8.GetBytes(VersionXml("4.9.0.0")));
            // A file URI lets the check read the feed from the test folder.
            CheckUpdate check = new CheckUpdate(new Uri(feed).AbsoluteUri, false);
            FieldInfo number = typeof(CheckUpdate).GetField("newVersionNumber", BindingFlags.NonPublic | BindingFlags.Instance);
            // This polls the private field for up to 200 × 50 ms = 10 s. Renaming the field breaks
            // the test.
            for (int i = 0; i < 200 && number.GetValue(check) == null; i++)
                Thread.Sleep(50);
            Assert.False(check.HasHighVersion());

            check.ReadVersion(new MemoryStream(Encoding.UTF8.GetBytes(VersionXml("5.0.1.0"))));
            Assert.True(check.HasHighVersion());
            Assert.Equal("Fixes", check.description);

            check.ReadVersion(new MemoryStream(Encoding.UTF8.GetBytes(VersionXml("5.0.0.0"))));
            Assert.False(check.HasHighVersion());

            check.ReadVersion(new MemoryStream(Encoding.UTF8.GetBytes(VersionXml("4.10.0.0"))));
            Assert.False(check.HasHighVersion());

            // A reply without a Number, or with a part that is not a number, must fail while it
            // is read, inside OnResponse's try.
            Assert.ThrowsAny<Exception>(() => check.ReadVersion(new MemoryStream(Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><Version><Description>Fixes</Description></Version>"))));
            Assert.ThrowsAny<Exception>(() => check.ReadVersion(new MemoryStream(Encoding.UTF8.GetBytes(VersionXml("5.x.0.0")))));
        }
    }
}
