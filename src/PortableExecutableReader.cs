namespace QuavaNex.VisualStudio.Common.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// This class loads the import names from a portable executable.
    /// </summary>
    /// <remarks>
    /// see https://msdn.microsoft.com/en-us/library/windows/desktop/ms680336(v=vs.85).aspx for more information.
    /// </remarks>
    public class PortableExecutableReader
    {
        /// <summary>
        /// Gets the import names of the portable executable.
        /// </summary>
        public IReadOnlyList<string> ImportNames
        {
            get { return _importNames; }
        }

        private readonly List<string> _importNames = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="PortableExecutableReader"/> class.
        /// </summary>
        /// <param name="reader">The binary reader to read from.</param>
        public PortableExecutableReader(BinaryReader reader)
        {
            // The reader may start anywhere, so parsing begins at offset 0. Each step needs the
            // one before it: the NT headers need e_lfanew, section headers are read from where the
            // NT headers ended, and import names need both.
            reader.BaseStream.Seek(0, SeekOrigin.Begin);

            IMAGE_DOS_HEADER dosHeader = ReadDosHeader(reader);
            IMAGE_NT_HEADERS ntHeaders = ReadNtHeaders(reader, dosHeader);
            IMAGE_SECTION_HEADER[] sectionHeaders = ReadSectionHeaders(reader, ntHeaders);
            LoadImportNames(reader, ntHeaders, sectionHeaders);
        }

        /// <summary>
        /// Binds a memory mapped C structure to the current position in the binary reader
        /// </summary>
        /// <typeparam name="T">
        /// The type to bind to
        /// </typeparam>
        /// <param name="reader">
        /// The binary reader to bind along.
        /// </param>
        /// <returns>
        /// A bound instance of T.
        /// </returns>
        private static T MarshalBytesToStruct<T>(BinaryReader reader)
        {
            // Marshal.SizeOf gives the marshalled size, including ByValArray and ByValTStr fields.
            // For example, it is 64 bytes for IMAGE_DOS_HEADER and 40 for IMAGE_SECTION_HEADER.
            // Later reads rely on the stream advancing by exactly that amount, so a stream that
            // ends sooner is refused before any bytes are marshalled.
            var bytes = reader.ReadBytes(Marshal.SizeOf(typeof(T)));
            if (bytes.Length != Marshal.SizeOf(typeof(T)))
            {
                throw new EndOfStreamException("Portable executable ends inside a header.");
            }

            // The byte array is pinned so its address stays fixed while PtrToStructure copies from
            // it.
            var gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            var result = (T) Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(T));
            gcHandle.Free();
            return result;
        }

        /// <summary>
        /// Gets the IMAGE_SECTION_HEADER for the given relative virtual address (rva) .
        /// </summary>
        /// <param name="sectionHeaders">The section headers.</param>
        /// <param name="rva">The rva.</param>
        /// <returns>The section header for the given rva.</returns>
        private IMAGE_SECTION_HEADER ImageRVAToSection(IMAGE_SECTION_HEADER[] sectionHeaders, uint rva)
        {
            // Picks the first section, in header order, whose VirtualAddress plus SizeOfRawData is
            // at or above the rva. First throws InvalidOperationException when none matches, which
            // aborts the constructor.
            return sectionHeaders.First(h => rva <= h.VirtualAddress + h.SizeOfRawData);
        }

        /// <summary>
        /// Converts the given relative virtual address (rva) to an offset.
        /// </summary>
        /// <param name="sectionHeaders">The section headers.</param>
        /// <param name="rva">The relative virtual address to convert.</param>
        /// <returns>The offset for the corresponding relative virtual address.</returns>
        private uint RVAToOffset(IMAGE_SECTION_HEADER[] sectionHeaders, uint rva)
        {
            IMAGE_SECTION_HEADER section = ImageRVAToSection(sectionHeaders, rva);
            // For example, rva 0x2010 in a section with VirtualAddress 0x2000 and PointerToRawData
            // 0x600 maps to file offset 0x610.
            return (rva + section.PointerToRawData) - section.VirtualAddress;
        }

        /// <summary>
        /// Reads the dos header.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>The dos header.</returns>
        private IMAGE_DOS_HEADER ReadDosHeader(BinaryReader reader)
        {
            IMAGE_DOS_HEADER dosHeader = MarshalBytesToStruct<IMAGE_DOS_HEADER>(reader);

            // Any other magic value ends parsing before e_lfanew is used as a file offset.
            if (dosHeader.e_magic != 0x5A4D)
            {
                throw new InvalidOperationException("File is not a portable executable.");
            }

            return dosHeader;
        }

        /// <summary>
        /// Reads the nt headers.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="dosHeader">The dos header.</param>
        /// <returns>The nt headers.</returns>
        private IMAGE_NT_HEADERS ReadNtHeaders(BinaryReader reader, IMAGE_DOS_HEADER dosHeader)
        {
            IMAGE_NT_HEADERS ntHeaders = new IMAGE_NT_HEADERS();
            // e_lfanew, at offset 60 of the DOS header, is the absolute file position of the NT
            // signature.
            reader.BaseStream.Seek(dosHeader.e_lfanew, SeekOrigin.Begin);

            ntHeaders.Signature = MarshalBytesToStruct<UInt32>(reader);

            if (ntHeaders.Signature != 0x00004550)
            {
                throw new InvalidOperationException("Invalid portable executable signature in NT header.");
            }

            ntHeaders.FileHeader = MarshalBytesToStruct<IMAGE_FILE_HEADER>(reader);

            // The Magic that starts the optional header selects it: 0x10b is the 32-bit one;
            // otherwise the 64-bit one (0x20b) is read. ReadImportDescriptors repeats this test
            // and must stay in step, because only the chosen header is filled.
            ushort magic = reader.ReadUInt16();
            reader.BaseStream.Seek(-2, SeekOrigin.Current);
            if (magic == 0x10b)
            {
                // Marshals 224 bytes: 96 of fixed fields plus 16 data directories of 8 bytes each.
                // The stream is left just past the header.
                IMAGE_OPTIONAL_HEADER32 header = MarshalBytesToStruct<IMAGE_OPTIONAL_HEADER32>(reader);
                // DataDirectory is marshalled as exactly 16 entries. Later loops index it up to
                // NumberOfRvaAndSizes, so any other count is rejected.
                if (header.NumberOfRvaAndSizes != 0x10)
                {
                    throw new InvalidOperationException("Invalid number of data directories in NT header");
                }

                ntHeaders.OptionalHeader32 = header;
            }
            else
            {
                // Marshals 240 bytes: 112 of fixed fields plus the same 128 bytes of data
                // directories.
                IMAGE_OPTIONAL_HEADER64 header = MarshalBytesToStruct<IMAGE_OPTIONAL_HEADER64>(reader);
                if (header.NumberOfRvaAndSizes != 0x10)
                {
                    throw new InvalidOperationException("Invalid number of data directories in NT header");
                }

                ntHeaders.OptionalHeader64 = header;
            }

            return ntHeaders;
        }

        /// <summary>
        /// Reads the section headers.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="ntHeaders">The nt headers.</param>
        /// <returns>The section headers.</returns>
        private IMAGE_SECTION_HEADER[] ReadSectionHeaders(BinaryReader reader, IMAGE_NT_HEADERS ntHeaders)
        {
            var sectionHeaders = new List<IMAGE_SECTION_HEADER>();

            // There is no seek here: headers are read back to back from where ReadNtHeaders
            // left the stream. The section table holds NumberOfSections headers.
            for (int i = 0; i < ntHeaders.FileHeader.NumberOfSections; ++i)
            {
                sectionHeaders.Add(MarshalBytesToStruct<IMAGE_SECTION_HEADER>(reader));
            }

            return sectionHeaders.ToArray();
        }

        /// <summary>
        /// Reads the import descriptors.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="ntHeaders">The nt headers.</param>
        /// <param name="sectionHeaders">The section headers.</param>
        /// <returns>The import descriptors.</returns>
        private IMAGE_IMPORT_DESCRIPTOR[] ReadImportDescriptors(BinaryReader reader, IMAGE_NT_HEADERS ntHeaders, IMAGE_SECTION_HEADER[] sectionHeaders)
        {
            var importDescriptors = new List<IMAGE_IMPORT_DESCRIPTOR>();
            IMAGE_DATA_DIRECTORY importTableDirectory;

            if (ntHeaders.OptionalHeader32.Magic == 0x10b)
            {
                // Entry 1 of the data directory is the import table. Its VirtualAddress is an rva,
                // so it goes through RVAToOffset before seeking.
                importTableDirectory = ntHeaders.OptionalHeader32.DataDirectory[1];
            }
            else
            {
                importTableDirectory = ntHeaders.OptionalHeader64.DataDirectory[1];
            }

            // An image without imports has a zero import directory, which no section holds.
            if (importTableDirectory.VirtualAddress == 0)
            {
                return importDescriptors.ToArray();
            }

            reader.BaseStream.Seek(RVAToOffset(sectionHeaders, importTableDirectory.VirtualAddress), SeekOrigin.Begin);

            IMAGE_IMPORT_DESCRIPTOR imgImportDescriptor = MarshalBytesToStruct<IMAGE_IMPORT_DESCRIPTOR>(reader);
            // The table ends at the first descriptor whose Name is zero; that terminating entry is
            // not returned. An empty table yields an empty array.
            while (imgImportDescriptor.Name != 0)
            {
                importDescriptors.Add(imgImportDescriptor);
                imgImportDescriptor = MarshalBytesToStruct<IMAGE_IMPORT_DESCRIPTOR>(reader);
            }

            return importDescriptors.ToArray();
        }
        
        /// <summary>
        /// Loads the import names.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="ntHeaders">The nt headers.</param>
        /// <param name="sectionHeaders">The section headers.</param>
        private void LoadImportNames(BinaryReader reader, IMAGE_NT_HEADERS ntHeaders, IMAGE_SECTION_HEADER[] sectionHeaders)
        {
            IMAGE_IMPORT_DESCRIPTOR[] importDescriptors = ReadImportDescriptors(reader, ntHeaders, sectionHeaders);

            foreach (IMAGE_IMPORT_DESCRIPTOR importDescriptor in importDescriptors)
            {
                // Name is an rva to a zero-terminated string. ReadByte throws EndOfStreamException
                // if the stream ends before the terminator.
                reader.BaseStream.Seek(RVAToOffset(sectionHeaders, importDescriptor.Name), SeekOrigin.Begin);

                var peChars = new List<byte>();
                byte peChar;
                while ((peChar = reader.ReadByte()) != 0)
                {
                    peChars.Add(peChar);
                }

                // Each byte is decoded as ASCII.
                string name = Encoding.ASCII.GetString(peChars.ToArray());
                // Names are kept in descriptor order, and duplicates are not removed.
                _importNames.Add(name);
            }
        }

        #pragma warning disable 649

        /// <summary>
        /// Represents the dos header of a portable executable.
        /// IMAGE_DOS_HEADER struct
        /// </summary>
        private struct IMAGE_DOS_HEADER
        {
            /// <summary>
            /// Field order and sizes give a 64-byte layout with e_lfanew at offset 60. Fields that
            /// are never read must stay so those offsets hold.
            /// </summary>
            public ushort e_magic;                       // Magic number
            public ushort e_cblp;                        // Bytes on last page of file
            public ushort e_cp;                          // Pages in file
            public ushort e_crlc;                        // Relocations
            public ushort e_cparhdr;                     // Size of header in paragraphs
            public ushort e_minalloc;                    // Minimum extra paragraphs needed
            public ushort e_maxalloc;                    // Maximum extra paragraphs needed
            public ushort e_ss;                          // Initial (relative) SS value
            public ushort e_sp;                          // Initial SP value
            public ushort e_csum;                        // Checksum
            public ushort e_ip;                          // Initial IP value
            public ushort e_cs;                          // Initial (relative) CS value
            public ushort e_lfarlc;                      // File address of relocation table
            public ushort e_ovno;                        // Overlay number
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public ushort[] e_res1;                      // Reserved words
            public ushort e_oemid;                       // OEM identifier (for e_oeminfo)
            public ushort e_oeminfo;                     // OEM information; e_oemid specific
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public ushort[] e_res2;                      // Reserved words
            public uint e_lfanew;                        // File address of new exe header
        }

        /// <summary>
        /// Represents the nt header of a portable executable.
        /// IMAGE_NT_HEADERS struct
        /// </summary>
        private struct IMAGE_NT_HEADERS
        {
            public UInt32 Signature;
            public IMAGE_FILE_HEADER FileHeader;
            /// <summary>
            /// Only the optional header chosen by its Magic is filled. The other keeps its
            /// default value, with a null DataDirectory.
            /// </summary>
            public IMAGE_OPTIONAL_HEADER32 OptionalHeader32;
            public IMAGE_OPTIONAL_HEADER64 OptionalHeader64;
        }

        /// <summary>
        /// Represents the file header of a portable executable.
        /// IMAGE_FILE_HEADER struct
        /// </summary>
        private struct IMAGE_FILE_HEADER
        {
            public ushort Machine;
            public ushort NumberOfSections;
            public uint TimeDateStamp;
            public uint PointerToSymbolTable;
            public uint NumberOfSymbols;
            public ushort SizeOfOptionalHeader;
            public ushort Characteristics;
        }

        /// <summary>
        /// The optional header of a 32 bit portable executable.
        /// </summary>
        private struct IMAGE_OPTIONAL_HEADER32
        {
            //
            // Standard fields.
            //

            public ushort Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public uint SizeOfCode;
            public uint SizeOfInitializedData;
            public uint SizeOfUninitializedData;
            public uint AddressOfEntryPoint;
            public uint BaseOfCode;
            public uint BaseOfData;

            //
            // NT additional fields.
            //

            public uint ImageBase;
            public uint SectionAlignment;
            public uint FileAlignment;
            public ushort MajorOperatingSystemVersion;
            public ushort MinorOperatingSystemVersion;
            public ushort MajorImageVersion;
            public ushort MinorImageVersion;
            public ushort MajorSubsystemVersion;
            public ushort MinorSubsystemVersion;
            public uint Win32VersionValue;
            public uint SizeOfImage;
            public uint SizeOfHeaders;
            public uint CheckSum;
            public ushort Subsystem;
            public ushort DllCharacteristics;
            public uint SizeOfStackReserve;
            public uint SizeOfStackCommit;
            public uint SizeOfHeapReserve;
            public uint SizeOfHeapCommit;
            public uint LoaderFlags;
            public uint NumberOfRvaAndSizes;
            /// <summary>
            /// 16 entries of 8 bytes each make 128 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public IMAGE_DATA_DIRECTORY[] DataDirectory;
        }

        /// <summary>
        /// The optional header of a 64 bit portable executable.
        /// </summary>
        private struct IMAGE_OPTIONAL_HEADER64
        {
            //
            // Standard fields.
            //

            public ushort Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public uint SizeOfCode;
            public uint SizeOfInitializedData;
            public uint SizeOfUninitializedData;
            public uint AddressOfEntryPoint;
            public uint BaseOfCode;
            /// <summary>
            /// ImageBase is 8 bytes here and there is no BaseOfData, so every later offset differs
            /// from the 32-bit header.
            /// </summary>
            public ulong ImageBase;

            //
            // NT additional fields.
            //

            public uint SectionAlignment;
            public uint FileAlignment;
            public ushort MajorOperatingSystemVersion;
            public ushort MinorOperatingSystemVersion;
            public ushort MajorImageVersion;
            public ushort MinorImageVersion;
            public ushort MajorSubsystemVersion;
            public ushort MinorSubsystemVersion;
            public uint Win32VersionValue;
            public uint SizeOfImage;
            public uint SizeOfHeaders;
            public uint CheckSum;
            public ushort Subsystem;
            public ushort DllCharacteristics;
            public ulong SizeOfStackReserve;
            public ulong SizeOfStackCommit;
            public ulong SizeOfHeapReserve;
            public ulong SizeOfHeapCommit;
            public uint LoaderFlags;
            public uint NumberOfRvaAndSizes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public IMAGE_DATA_DIRECTORY[] DataDirectory;
        }

        /// <summary>
        /// Represents the image data directory of a portable executable.
        /// </summary>
        private struct IMAGE_DATA_DIRECTORY
        {
            public uint VirtualAddress;
            public uint Size;
        }

        /// <summary>
        /// Represents the section header of a portable executable section.
        /// </summary>
        private struct IMAGE_SECTION_HEADER
        {
            /// <summary>
            /// The name takes 8 bytes in the file, which brings the whole header to 40 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string Name;
            public Misc Misc;
            public uint VirtualAddress;
            public uint SizeOfRawData;
            public uint PointerToRawData;
            public uint PointerToRelocations;
            public uint PointerToLinenumbers;
            public ushort NumberOfRelocations;
            public ushort NumberOfLinenumbers;
            public uint Characteristics;
        }

        /// <summary>
        /// Represents a section misc.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct Misc
        {
            /// <summary>
            /// Both fields share the same 4 bytes, so they are two names for one value.
            /// </summary>
            [FieldOffset(0)]
            public uint PhysicalAddress;
            [FieldOffset(0)]
            public uint VirtualSize;
        }

        /// <summary>
        /// Represents the import descriptor to get the import names.
        /// </summary>
        private struct IMAGE_IMPORT_DESCRIPTOR
        {
            /// <summary>
            /// Each descriptor is 20 bytes, and the table is read in steps of that size.
            /// </summary>
            public uint CharacteristicsOrOriginalFirstThunk;
            public uint TimeDateStamp;
            public uint ForwarderChain;
            public uint Name;
            public uint FirstThunk;
        }

        #pragma warning restore 649
    }
}
