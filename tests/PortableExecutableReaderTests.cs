namespace QuavaNex.VisualStudio.Common.Infrastructure.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using Xunit;

    /// <summary>
    /// Tests of reading the import names of portable executables
    /// </summary>
    public class PortableExecutableReaderTests
    {
        /// <summary>
        /// The library's own PE32 assembly imports only the runtime's loader
        /// </summary>
        [Fact]
        public void OwnAssemblyImportsMscoree()
        {
            using (FileStream stream = File.OpenRead(typeof(PortableExecutableReader).Assembly.Location))
            {
                Assert.Equal(new[] { "mscoree.dll" }, new PortableExecutableReader(new BinaryReader(stream)).ImportNames);
            }
        }

        /// <summary>
        /// A PE32+ image with its imports in its second section gives the names in order
        /// </summary>
        [Fact]
        public void ImportsInLaterSectionAreRead()
        {
            byte[] image = NewImage(0x600);
            Action<int, uint> put = (offset, value) => BitConverter.GetBytes(value).CopyTo(image, offset);
            put(70, 2);
            put(208, 0x2000);
            put(212, 60);
            for (uint i = 0; i < 2; ++i)
            {
                put(340 + (int)i * 40, 0x1000 * (i + 1));
                put(344 + (int)i * 40, 0x200);
                put(348 + (int)i * 40, 0x200 * (i + 1));
            }

            put(0x40c, 0x2100);
            put(0x420, 0x2110);
            Encoding.ASCII.GetBytes("first.dll").CopyTo(image, 0x500);
            Encoding.ASCII.GetBytes("second.dll").CopyTo(image, 0x510);

            PortableExecutableReader reader = new PortableExecutableReader(new BinaryReader(new MemoryStream(image)));

            Assert.Equal(new[] { "first.dll", "second.dll" }, reader.ImportNames);
        }

        /// <summary>
        /// An image without an import table imports nothing
        /// </summary>
        [Fact]
        public void ImageWithoutImportTableHasNoImportNames()
        {
            Assert.Empty(new PortableExecutableReader(new BinaryReader(new MemoryStream(NewImage(0x200)))).ImportNames);
        }

        /// <summary>
        /// An image that ends inside its optional header is refused
        /// </summary>
        [Fact]
        public void TruncatedImageThrows()
        {
            Assert.Throws<EndOfStreamException>(() => new PortableExecutableReader(new BinaryReader(new MemoryStream(NewImage(200)))));
        }

        /// <summary>
        /// Bytes without the DOS magic are refused
        /// </summary>
        [Fact]
        public void BytesThatAreNoPortableExecutableThrow()
        {
            Assert.Throws<InvalidOperationException>(() => new PortableExecutableReader(new BinaryReader(new MemoryStream(new byte[64]))));
        }

        /// <summary>
        /// Makes a PE32+ image with its headers up to the data directory count, and no sections
        /// </summary>
        /// <param name="length">The length of the image in bytes</param>
        /// <returns>The image</returns>
        private static byte[] NewImage(int length)
        {
            byte[] image = new byte[length];
            Action<int, uint> put = (offset, value) => BitConverter.GetBytes(value).CopyTo(image, offset);
            put(0, 0x5A4D);
            put(60, 64);
            put(64, 0x4550);
            put(88, 0x20b);
            put(196, 16);
            return image;
        }
    }
}
