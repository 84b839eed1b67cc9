/*
 * Records reference and defect index entries as fixed-size binary records in a pinned in-memory
 * buffer and, in write mode, also in a .tdi file that starts with a header. The write constructor
 * creates the file and writes a provisional header. Each WriteReferenceEntry or WriteDefectEntry
 * fills the next buffer slot through the shared EntryData cursor, appends that slot to the file
 * and bumps the counters. Dispose then seeks back and rewrites the header with the final counts
 * and size. The read constructor loads the header and all entries into memory, closes the file and
 * checks the header counts against a scan. Shared and service instances work on memory only, and
 * the remote-stream methods copy raw entry bytes out of the buffer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using TubeInterop;

namespace TubeRecorder.DefectFile.Index
{
    public class nqDefectIndexFile : IDisposable
    {
        private bool disposed;

        /// <summary>
        /// Each constructor sets Mode. It decides whether Dispose frees the buffers (not in
        /// ifmShared) and whether GotoAndRead checks bounds (not in ifmService).
        /// </summary>
        public readonly nqDefectIndexFileMode Mode = nqDefectIndexFileMode.ifmWrite;
        /// <summary>
        /// ifmRead comes from the file-reading constructor, ifmWrite from the file-creating one,
        /// ifmShared from CreateSharedReadOnlyInstance and ifmService from the buffer-only
        /// constructor.
        /// </summary>
        public enum nqDefectIndexFileMode
        {
            ifmRead    = 0,
            ifmWrite   = 1,
            ifmShared  = 2,
            ifmService = 3,
        }
        
        private HeaderData indexFileHeader;
        private EntriesData indexFileEntries;
        /// <summary>
        /// Cursor whose slot is the entries' shared CurrentEntryIndex; the write methods fill and
        /// flush this slot.
        /// </summary>
        private EntryData   indexFileEntry;

        /// <summary>
        /// Full path with the extension forced to .tdi; empty for shared and service instances.
        /// </summary>
        public readonly string indexFileName;

        // references to encoded defect data file (only used with Write accessMode)
        private SafeFileHandle indexDataW;
        /// <summary>
        /// Win32 handle value of indexDataW narrowed to int for the Kernel32 calls. It stays 0 in
        /// read, shared and service mode; the read constructor uses its own local copy.
        /// </summary>
        private int hFile;

        private const string defaultFileExtension = ".tdi";

        #region Disposable interface

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Rewrites the header at offset 0 while the write handle is still open, so the counts and
        /// total size on disk match what was appended. This also runs from the finalizer. Only with
        /// disposing true are the buffers unpinned and the handle closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A second call finds disposed set and does nothing, so the header is rewritten at
            // most once.
            if (disposed == false)
            {
                if (indexDataW != null)
                {
                    // Must come before indexDataW is closed below, because the rewrite goes
                    // through hFile.
                    indexFileHeader.WriteAtBegin(hFile);
                }

                if (disposing)
                {
                    // Free other managed objects that implement IDisposable only
                    if (Mode != nqDefectIndexFileMode.ifmShared)
                    {
                        // In ifmShared these buffers belong to the reference instance, so they are
                        // released only when that instance is disposed.
                        indexFileEntries.Dispose();
                        indexFileHeader.Dispose();
                    }

                    if (indexDataW != null)
                    {
                        indexDataW.Dispose();
                        indexDataW = null;
                    }
                }
            }
            
            disposed = true;
        }

        ~nqDefectIndexFile()
        {
            Dispose(false);
        }

        #endregion
        
        #region Public properties

        /// <summary>
        /// In read mode this equals the header's entry count, because the buffer is sized to
        /// exactly the stored entries.
        /// </summary>
        public uint MaxNumberOfEntries
        {
            get { return indexFileEntries.maxNumberOfEntries; }
        }

        public uint IndexFileEntrySize
        {
            get { return indexFileEntries.indexFileEntrySize; }
        }

        /// <summary>
        /// Incremented with Interlocked by the write methods, so the GetRemoteStream methods can
        /// read it while entries are being added.
        /// </summary>
        public ulong TotalNumberOfEntries
        {
            get { return (ulong) indexFileHeader.indexFileTotalNumberOfEntries; }
        }

        public ulong NumberOfReferenceEntries
        {
            get { return indexFileHeader.indexFileNumberOfReferenceEntries; }
        }

        public ulong NumberOfDefectEntries
        {
            get { return indexFileHeader.indexFileNumberOfDefectEntries; }
        }

        public HeaderData Header
        {
            get { return indexFileHeader; }
        }

        public EntryData CurrentEntry
        {
            get { return indexFileEntry; }
        }

        /// <summary>
        /// Address of entry 0 in the pinned buffer; entry n starts at DataPtr0 + n *
        /// IndexFileEntrySize, e.g. entry 3 at +150 with 50-byte entries.
        /// </summary>
        public IntPtr DataPtr0
        {
            get { return indexFileEntries.DataPtr; }
        }

        #endregion

        #region Class methods

        /// <summary>
        /// Creates or truncates &lt;path&gt;/&lt;name&gt;.tdi for exclusive writing and writes the
        /// 68-byte header, so entries are appended after it. The buffer holds aMaxNumberOfEntries
        /// entries of 50 bytes, and writing one more entry throws. When aUtcNow is given, it fixes
        /// the header timestamp instead of the current clock.
        /// </summary>
        public nqDefectIndexFile(string aFilePath, string aFileName, uint aMaxNumberOfEntries, DateTime? aUtcNow = null)
        {
            Mode = nqDefectIndexFileMode.ifmWrite;

            // Path.ChangeExtension replaces any extension in aFileName, so "run.dat" becomes
            // "run.tdi".
            indexFileName = Path.ChangeExtension(Path.Combine(aFilePath, aFileName), defaultFileExtension);

            indexFileHeader = new HeaderData(null);
            indexFileEntries = new EntriesData(aMaxNumberOfEntries);
            indexFileEntry   = new EntryData(indexFileEntries);

            // With aUtcNow null, the right side assigns DateTime.UtcNow to the field and yields
            // it, so both cases leave the chosen time in indexFileUtcTime.
            indexFileHeader.indexFileUtcTime = aUtcNow ?? (indexFileHeader.indexFileUtcTime = DateTime.UtcNow);
            // Only the ticks reach the file; the local time is derived again on read.
            indexFileHeader.indexFileUtcTimeTicks = indexFileHeader.indexFileUtcTime.Ticks;
            indexFileHeader.indexFileLocalTime = indexFileHeader.indexFileUtcTime.ToLocalTime();

            indexDataW = Kernel32.CreateFile(indexFileName,
                Kernel32.EFileAccess.GenericWrite,
                Kernel32.EFileShare.None,
                IntPtr.Zero,
                Kernel32.ECreationDisposition.CreateAlways,
                Kernel32.EFileAttributes.Normal,
                IntPtr.Zero);
            // indexDataW is cleared before throwing, so the finalizer's Dispose skips the header
            // rewrite for this unfinished instance.
            if (indexDataW.IsInvalid)
            {
                indexDataW.Dispose();
                indexDataW = null;
                throw new IOException($"Index file {indexFileName} could not be created.");
            }
            // All later WriteFile and SetFilePointerEx calls use this int value. indexDataW stays
            // referenced, so the handle remains open until Dispose.
            hFile = indexDataW.DangerousGetHandle().ToInt32();

            // The header goes first, so entries start at byte 68 of the file and
            // indexFileTotalSize begins at 68.
            WriteHeader();
        }

        /// <summary>
        /// Opens an existing .tdi file exclusively and reads the header, then every entry it
        /// announces, into a buffer sized to exactly that count. The file is closed at the end, and
        /// the instance serves reads from memory. Throws if the scanned total, reference or defect
        /// counts differ from the header's.
        /// </summary>
        public nqDefectIndexFile(string aFilePath, string aFileName)
        {
            Mode = nqDefectIndexFileMode.ifmRead;

            indexFileName = Path.ChangeExtension(Path.Combine(aFilePath, aFileName), defaultFileExtension);

            indexFileHeader = new HeaderData(null);

            using (SafeFileHandle indexDataR = Kernel32.CreateFile(indexFileName,
                Kernel32.EFileAccess.GenericRead,
                Kernel32.EFileShare.None,
                IntPtr.Zero,
                Kernel32.ECreationDisposition.OpenExisting,
                Kernel32.EFileAttributes.Normal,
                IntPtr.Zero))
            {
                IntPtr hPtr = indexDataR.DangerousGetHandle();
                // Shadows the field, which stays 0 while indexDataW stays null, so Dispose never
                // writes to a file opened for reading.
                var hFile = hPtr.ToInt32();

                // The header must be read first: it supplies the entry count and entry size used
                // below, and leaves the file position at the first entry.
                ReadHeader(hFile);

                // Uses the entry size stored in the file, not this version's 50 bytes, so slot
                // offsets follow the file's own layout.
                indexFileEntries = new EntriesData((uint) indexFileHeader.indexFileTotalNumberOfEntries, indexFileHeader.indexFileEntrySize);
                indexFileEntry   = new EntryData(indexFileEntries);

                ReadEntries(hFile, (ulong) indexFileHeader.indexFileTotalNumberOfEntries, indexFileHeader.indexFileEntrySize);

                // These checks rely on EntriesData.Read having run Scan. With zero entries Read
                // skips Scan, so all three available counts stay 0.
                if ((long) indexFileEntries.TotalNumberOfEntriesAvailable != indexFileHeader.indexFileTotalNumberOfEntries)
                    throw new Exception(
                        $"Inconsistence detected during scan of index file: total number {indexFileEntries.TotalNumberOfEntriesAvailable} of available entries does not mach expected number {indexFileHeader.indexFileTotalNumberOfEntries}.");

                if (indexFileEntries.NumberOfReferenceEntriesAvailable != indexFileHeader.indexFileNumberOfReferenceEntries)
                    throw new Exception(
                        $"Inconsistence detected during scan of index file: number {indexFileEntries.NumberOfReferenceEntriesAvailable} of available reference entries does not mach expected number {indexFileHeader.indexFileNumberOfReferenceEntries}.");

                if (indexFileEntries.NumberOfDefectEntriesAvailable != indexFileHeader.indexFileNumberOfDefectEntries)
                    throw new Exception(
                        $"Inconsistence detected during scan of index file: number {indexFileEntries.NumberOfDefectEntriesAvailable} of available defect entries does not mach expected number {indexFileHeader.indexFileNumberOfDefectEntries}.");
            }
        }

        /// <summary>
        /// Shares the header and entries buffer with aReferenceInstance but gets its own EntryData
        /// cursor, so GotoAndRead fills its own fields only. Once the reference instance is
        /// disposed, the shared DataPtr is zero and GotoAndRead returns false.
        /// </summary>
        private nqDefectIndexFile(nqDefectIndexFile aReferenceInstance)
        {
            Mode = nqDefectIndexFileMode.ifmShared;

            indexFileName = string.Empty;

            indexFileHeader = aReferenceInstance.indexFileHeader;

            indexFileEntries = aReferenceInstance.indexFileEntries;
            indexFileEntry = new EntryData(indexFileEntries);
        }

        /// <summary>
        /// Allocates a pinned buffer for aMaxNumberOfEntries entries and opens no file. GotoAndRead
        /// in this mode skips the check against the available count, so any slot can be read while
        /// those counters are 0.
        /// </summary>
        public nqDefectIndexFile(uint aMaxNumberOfEntries)
        {
            Mode = nqDefectIndexFileMode.ifmService;

            indexFileName = string.Empty;

            indexFileHeader = new HeaderData(null);
            indexFileEntries = new EntriesData(aMaxNumberOfEntries);
            indexFileEntry = new EntryData(indexFileEntries);
        }

        /// <summary>
        /// A separate cursor over the same buffer; its fields change only when it reads, but its
        /// SetData and ReadNext slot still follows the shared CurrentEntryIndex.
        /// </summary>
        internal protected EntryData CreateIndexEntry()
        {
            return new EntryData(indexFileEntries);
        }

        /// <summary>
        /// Disposing the returned instance leaves this instance's buffers pinned.
        /// </summary>
        public nqDefectIndexFile CreateSharedReadOnlyInstance()
        {
            return new nqDefectIndexFile(this);
        }

        #endregion
        
        #region Index file write functions

        /// <summary>
        /// Adds the 68 written bytes to indexFileTotalSize, so the size Dispose rewrites counts the
        /// header as well as every entry.
        /// </summary>
        private void WriteHeader()
        {
            indexFileHeader.indexFileTotalSize += indexFileHeader.Write(hFile);
        }

        /// <summary>
        /// Slot index of the last reference entry written, stored by later defect entries as their
        /// reference number; 0 until a reference entry is written.
        /// </summary>
        private uint currentIndexOfReferenceEntry;

        /// <summary>
        /// Fills the current slot as a reference entry whose reference number is its own index and
        /// whose lanes are 0, which is what IsReference tests when the file is read back. The 50
        /// bytes are then appended to the file. Example: as the fifth entry it gets index 4 and
        /// stores reference 4, and the defects after it store 4 too.
        /// </summary>
        internal protected void WriteReferenceEntry(ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, ulong aDefectFilmIndex)
        {
            CurrentEntry.SetData(nqDefectFileEntryType.dfeReference, aCurrentProcessedLine, aCurrentRepeatNumber, aDefectFilmIndex, 0, indexFileEntries.CurrentEntryIndex);

            indexFileHeader.indexFileTotalSize += CurrentEntry.Write(hFile);

            currentIndexOfReferenceEntry = indexFileEntries.CurrentEntryIndex;

            indexFileEntries.MoveNext();
            // The buffer-side counters drive IndexAvailable and the capacity checks; the header
            // counters below are what is stored in the file.
            indexFileEntries.IncrementAvailableTotalEntries();
            indexFileEntries.IncrementAvailableReferenceEntries();

            // Interlocked because the GetRemoteStream methods read this count with
            // Interlocked.Read. The slot bytes were written above, so any entry counted here is
            // already complete in the buffer.
            Interlocked.Increment(ref indexFileHeader.indexFileTotalNumberOfEntries);
            indexFileHeader.indexFileNumberOfReferenceEntries++;
        }

        /// <summary>
        /// Same sequence as a reference entry, but the record carries aDefectiveLanes and points to
        /// the last reference written. Example: after WriteReferenceEntry(1,2,3) at slot 0,
        /// WriteDefectEntry(10,20,30,40) fills slot 1 with reference 0 and lanes 40.
        /// </summary>
        internal protected void WriteDefectEntry(ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, ulong aDefectFilmIndex, uint aDefectiveLanes)
        {
            CurrentEntry.SetData(nqDefectFileEntryType.dfeDefect, aCurrentProcessedLine, aCurrentRepeatNumber, aDefectFilmIndex, aDefectiveLanes, currentIndexOfReferenceEntry);

            indexFileHeader.indexFileTotalSize += CurrentEntry.Write(hFile);

            indexFileEntries.MoveNext();
            indexFileEntries.IncrementAvailableTotalEntries();
            indexFileEntries.IncrementAvailableDefectEntries();

            Interlocked.Increment(ref indexFileHeader.indexFileTotalNumberOfEntries);
            indexFileHeader.indexFileNumberOfDefectEntries++;
        }

        #endregion

        #region Index file read functions

        private uint ReadHeader(int hFile)
        {
            return indexFileHeader.Read(hFile);
        }

        /// <summary>
        /// Expects the file position right after the header, where ReadHeader leaves it.
        /// </summary>
        private uint ReadEntries(int hFile, ulong numberOfEntries, uint entrySize)
        {
            return indexFileEntries.Read(hFile, numberOfEntries, entrySize);
        }

        #endregion

        #region Test methods

        /// <summary>
        /// Needs room for at least 8 entries and an open write file. It writes slots 0 to 7 with
        /// references at 0 and 4, and each group of three defects points to its reference.
        /// Afterwards the counts are 8 total, 2 reference and 6 defect, and indexFileTotalSize has
        /// grown by 8 * 50 = 400 bytes.
        /// </summary>
        public void IndexFileCreate(string writeFileName)
        {
            WriteReferenceEntry(1,2,3);
            WriteDefectEntry(10,20,30,40);
            WriteDefectEntry(100,200,300,400);
            WriteDefectEntry(1000,2000,3000,4000);

            WriteReferenceEntry(11,22,33);
            WriteDefectEntry(110,220,330,440);
            WriteDefectEntry(1100,2200,3300,4400);
            WriteDefectEntry(11000,22000,33000,44000);
        }

        #endregion

        #region Public methods
            
        /// <summary>
        /// Loads entry readIndex into CurrentEntry's fields without moving the shared slot index.
        /// Outside service mode, an index at or past the available count returns false.
        /// </summary>
        internal protected bool GotoAndRead(ulong readIndex)
        {
            return CurrentEntry.GotoAndRead(readIndex, Mode != nqDefectIndexFileMode.ifmService);
        }

        #endregion

        #region Methods for inter process connections

        /// <summary>
        /// Number of entries already sent out; GetRemoteStreamOfNewData starts copying at this
        /// entry.
        /// </summary>
        protected long mRemoteChanges = 0;
        protected long mRemoteUpdateBitMask = 0;

        /// <summary>
        /// Resets the sent count and serializes every entry as an Int32 count, followed, only when
        /// the count is above 0, by the uint entry size and the raw entry bytes. The stream is
        /// returned positioned after the last byte written. Afterwards mRemoteChanges equals the
        /// total, so GetRemoteStreamOfNewData continues from there.
        /// </summary>
        public Stream GetRemoteStreamOfAllData()
        {
            mRemoteChanges = 0;

            // Snapshot of the total; entries added after this line are left for the next call.
            long total = Interlocked.Read(ref indexFileHeader.indexFileTotalNumberOfEntries);
            long length = total - mRemoteChanges;

            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter br2 = new BinaryWriter(memoryStream);

            br2.Write((Int32) length);

            unsafe
            {
                if (length > 0)
                {
                    // Example: 8 entries of 50 bytes give a count of 400 bytes, copied from offset
                    // 0 here.
                    int count = (int) ((long) IndexFileEntrySize * length);
                    byte* p = (byte*) DataPtr0 + mRemoteChanges * IndexFileEntrySize;

                    br2.Write(IndexFileEntrySize);

                    using (UnmanagedMemoryStream dataStream = new UnmanagedMemoryStream(p, count))
                    {
                        dataStream.CopyTo(br2.BaseStream, (int) dataStream.Length);
                    }

                    mRemoteChanges = total;
                }
            }

            return memoryStream;
        }

        /// <summary>
        /// Sends only entries added since the last call of either method, in the same format; with
        /// nothing new the stream holds just a zero count. Example: total 8 and mRemoteChanges 5
        /// give length 3, so 150 bytes are copied from offset 250.
        /// </summary>
        public Stream GetRemoteStreamOfNewData()
        {
            long total = Interlocked.Read(ref indexFileHeader.indexFileTotalNumberOfEntries);
            long length = total - mRemoteChanges;

            MemoryStream memoryStream = new MemoryStream();
            BinaryWriter br2 = new BinaryWriter(memoryStream);
            
            br2.Write((Int32)length);

            unsafe
            {
                if (length > 0)
                {
                    int count = (int)((long)IndexFileEntrySize * length);
                    byte* p = (byte*) DataPtr0 + mRemoteChanges * IndexFileEntrySize;

                    br2.Write(IndexFileEntrySize);

                    using (UnmanagedMemoryStream dataStream = new UnmanagedMemoryStream(p, count))
                    {
                        dataStream.CopyTo(br2.BaseStream, (int)dataStream.Length);
                    }

                    mRemoteChanges = total;
                }
            }

            return memoryStream;
        }
        #endregion

        #region HeaderData class

        /// <summary>
        /// Keeps the header in a pinned 68-byte array and converts between it and the public
        /// fields. Write always stores this version's header size, version and entry size, not the
        /// indexFileHeaderSize, indexFileCurrentVersion and indexFileEntrySize values that Read
        /// sets.
        /// </summary>
        public class HeaderData : IDisposable
        {
            private bool disposed;

            private byte[] indexHeader;
            private GCHandle _dataGch;
        
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposed == false)
                {
                    if (disposing)
                    {
                        // Free other managed objects that implement IDisposable only
                        TryUnlock();
                    }
                }

                disposed = true;
            }

            ~HeaderData()
            {
                Dispose(false);
            }

            public const uint indexFileCurrentVersionCurrentVersion = 0x1;
            public const uint indexFileCurrentVersionHeaderDataSize = 52;
            public const uint indexFileCurrentVersionHeaderReservedLong = 2;
            /// <summary>
            /// 52 bytes of fields plus 2 reserved ulongs: 52 + 2 * 8 = 68.
            /// </summary>
            public const uint indexFileCurrentVersionHeaderSize = indexFileCurrentVersionHeaderDataSize + indexFileCurrentVersionHeaderReservedLong * (uint) sizeof(ulong);

            public uint indexFileCurrentVersion = indexFileCurrentVersionCurrentVersion;
            public uint indexFileHeaderSize = indexFileCurrentVersionHeaderSize;
            /// <summary>
            /// 50 by default; replaced by the file's value on Read.
            /// </summary>
            public uint indexFileEntrySize  = nqDefectIndexFile.EntryData.indexFileCurrentVersionEntrySize;
            public DateTime indexFileLocalTime;
            public DateTime indexFileUtcTime;
            public long indexFileUtcTimeTicks;
            public ulong indexFileTotalSize;
            /// <summary>
            /// Declared long so it can be updated with Interlocked.Increment and read with
            /// Interlocked.Read.
            /// </summary>
            public long indexFileTotalNumberOfEntries;
            public ulong indexFileNumberOfReferenceEntries;
            public ulong indexFileNumberOfDefectEntries;

            /// <summary>
            /// Lays out in the pinned buffer the header size, version and entry size (4 bytes
            /// each), then UTC ticks, total size, total entries, reference and defect counts (8
            /// bytes each), then two zero ulongs. All 68 bytes are written at the current file
            /// position, and a short write throws.
            /// </summary>
            internal unsafe uint Write(int hFile)
            {
                uint lpNumberOfBytesWritten;
                byte* p = (byte*) _dataPtr;

                *(uint*)p = indexFileCurrentVersionHeaderSize;
                p += sizeof(uint);
                *(uint*)p = indexFileCurrentVersionCurrentVersion;
                p += sizeof(uint);
                *(uint*)p = nqDefectIndexFile.EntryData.indexFileCurrentVersionEntrySize;
                p += sizeof(uint);
                *(long*)p = indexFileUtcTimeTicks;
                p += sizeof(long);
                *(ulong*)p = indexFileTotalSize;
                p += sizeof(ulong);
                *(ulong*)p = (ulong) indexFileTotalNumberOfEntries;
                p += sizeof(ulong);
                *(ulong*)p = indexFileNumberOfReferenceEntries;
                p += sizeof(ulong);
                *(ulong*)p = indexFileNumberOfDefectEntries;
                p += sizeof(ulong);

                for (int i = 0; i < indexFileCurrentVersionHeaderReservedLong; i++)
                {
                    *(ulong*)p = 0;
                    p += sizeof(ulong);
                }

                bool writeResult = Kernel32.WriteFile(
                                            hFile,
                                            _dataPtr,
                                            indexFileCurrentVersionHeaderSize,
                                            out lpNumberOfBytesWritten,
                                            IntPtr.Zero);

                if (writeResult == false || lpNumberOfBytesWritten != indexFileCurrentVersionHeaderSize)
                    throw new Exception("Write index file header failed: not all data are successfully written!");

                return lpNumberOfBytesWritten;
            }

            /// <summary>
            /// Dispose uses this to replace the header at offset 0; the file position ends right
            /// after the header, not at the end of the file.
            /// </summary>
            internal uint WriteAtBegin(int hFile)
            {
                long newFilePointer;

                Kernel32.SetFilePointerEx(hFile,0, out newFilePointer,Kernel32.MoveMethod.Begin);

                return Write(hFile);
            }

            /// <summary>
            /// Reads the stored header size first, then the rest of the header: a size from 4 to 68
            /// bytes fits the buffer, and anything else throws. Example: a stored size of 68 reads
            /// 64 more bytes. The fields are parsed in Write's order, and the method throws if the
            /// bytes read do not add up to the stored size.
            /// </summary>
            internal unsafe uint Read(int hFile)
            {
                uint lpNumberOfBytesRead;

                Kernel32.ReadFile(
                    hFile,
                    _dataPtr,
                    sizeof(uint),
                    out lpNumberOfBytesRead,
                    IntPtr.Zero);

                uint storedHeaderSize = *((uint*)_dataPtr);
                if (storedHeaderSize < sizeof(uint) || storedHeaderSize > (uint) indexHeader.Length)
                    throw new Exception($"Read index file header failed: header size {storedHeaderSize} is not supported (maximum {indexHeader.Length} bytes).");

                bool readResult = Kernel32.ReadFile(
                    hFile,
                    _dataPtr + sizeof(uint),
                    storedHeaderSize - (uint) sizeof(uint),
                    out lpNumberOfBytesRead,
                    IntPtr.Zero);

                byte* p = (byte*) _dataPtr;
                
                indexFileHeaderSize = *(uint*)p;
                p += sizeof(uint);
                indexFileCurrentVersion = *(uint*)p;
                p += sizeof(uint);
                indexFileEntrySize = *(uint*)p;
                p += sizeof(uint);
                indexFileUtcTimeTicks = *(long*)p;
                p += sizeof(long);
                indexFileTotalSize = *(ulong*)p;
                p += sizeof(ulong);
                indexFileTotalNumberOfEntries = (long) (*(ulong*)p);
                p += sizeof(ulong);
                indexFileNumberOfReferenceEntries = *(ulong*)p;
                p += sizeof(ulong);
                indexFileNumberOfDefectEntries = *(ulong*) p;

                // new DateTime(ticks) has Kind Unspecified, which ToLocalTime treats as UTC,
                // matching the UTC time the ticks came from.
                indexFileUtcTime = new DateTime(indexFileUtcTimeTicks);
                indexFileLocalTime = indexFileUtcTime.ToLocalTime();

                if (readResult == false || lpNumberOfBytesRead + sizeof(uint) != indexFileHeaderSize)
                    throw new Exception("Read index file header failed: not all data are successfully read!");

                return lpNumberOfBytesRead;
            }

            private IntPtr _dataPtr = IntPtr.Zero;

            /// <summary>
            /// A null array allocates a 68-byte buffer; a given array is pinned and used as is.
            /// </summary>
            public HeaderData(byte[] array)
            {
                if (array == null)
                {
                    indexHeader = new byte[indexFileCurrentVersionHeaderSize];
                }
                else
                {
                    indexHeader = array;
                }
                TryLock();
            }

            /// <summary>
            /// Pins the array so _dataPtr stays valid for the unmanaged ReadFile and WriteFile
            /// calls; a second call does nothing.
            /// </summary>
            private void TryLock()
            {
                if (_dataPtr != IntPtr.Zero)
                    return;

                _dataGch = GCHandle.Alloc(indexHeader, GCHandleType.Pinned);
                _dataPtr = _dataGch.AddrOfPinnedObject();
            }

            /// <summary>
            /// Only Dispose(true) calls this; afterwards _dataPtr is zero.
            /// </summary>
            private void TryUnlock()
            {
                if (_dataPtr == IntPtr.Zero)
                    return;

                _dataGch.Free();
                _dataPtr = IntPtr.Zero;
            }
        }

        #endregion

        #region EntriesData class

        /// <summary>
        /// Pinned buffer of maxNumberOfEntries fixed-size slots, with one slot index shared by
        /// every EntryData cursor on it and counters of the slots holding entries. MoveNext, the
        /// counter increments and EntryData.SetData each throw once maxNumberOfEntries is reached.
        /// </summary>
        public class EntriesData : IDisposable
        {
            private bool disposed;

            internal readonly uint maxNumberOfEntries;
            internal readonly uint indexFileEntrySize;

            /// <summary>
            /// Shared by all cursors: SetData, Write and ReadNext work on this slot, while
            /// GotoAndRead computes its own offset.
            /// </summary>
            private uint _currentEntryIndex;
            /// <summary>
            /// Count of entries present; IndexAvailable and CurrentIndexAvailable accept only
            /// indexes below it.
            /// </summary>
            private ulong _availableTotalNumberOfEntries;
            private ulong _availableNumberOfReferenceEntries;
            private ulong _availableNumberOfDefectEntries;

            private byte[] indexEntries;
            private GCHandle _dataGch;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposed == false)
                {
                    if (disposing)
                    {
                        // Free other managed objects that implement IDisposable only
                        TryUnlock();
                    }
                }

                disposed = true;
            }

            ~EntriesData()
            {
                Dispose(false);
            }

            public ulong TotalNumberOfEntriesAvailable
            {
                get { return _availableTotalNumberOfEntries; }
            }

            public ulong NumberOfReferenceEntriesAvailable
            {
                get { return _availableNumberOfReferenceEntries; }
            }

            public ulong NumberOfDefectEntriesAvailable
            {
                get { return _availableNumberOfDefectEntries; }
            }

            public uint CurrentEntryIndex
            {
                get { return _currentEntryIndex; }
            }

            public bool CurrentIndexAvailable
            {
                get {return _currentEntryIndex >= 0 && _currentEntryIndex < _availableTotalNumberOfEntries; }
            }

            public bool IndexAvailable(uint index)
            {
                return index >= 0 && index < _availableTotalNumberOfEntries;
            }

            private IntPtr _dataPtr = IntPtr.Zero;
            public IntPtr DataPtr
            {
                get { return _dataPtr; }
            }

            /// <summary>
            /// With this constructor, maxNumberOfEntries and indexFileEntrySize stay 0.
            /// </summary>
            public EntriesData(byte[] array)
            {
                indexEntries = array;
                TryLock();
            }

            /// <summary>
            /// Sizes the buffer for this version's 50-byte entries; maxNumberOfEntries * 50 is
            /// computed in uint.
            /// </summary>
            public EntriesData(uint aMaxNumberOfEntries)
            {
                maxNumberOfEntries = aMaxNumberOfEntries;
                indexFileEntrySize = nqDefectIndexFile.EntryData.indexFileCurrentVersionEntrySize;
                indexEntries = new byte[maxNumberOfEntries * indexFileEntrySize];
                TryLock();
            }

            /// <summary>
            /// Used by the read constructor with the entry size taken from the file header.
            /// </summary>
            public EntriesData(uint aMaxNumberOfEntries, uint aIndexFileEntrySize)
            {
                maxNumberOfEntries = aMaxNumberOfEntries;
                indexFileEntrySize = aIndexFileEntrySize;
                indexEntries = new byte[maxNumberOfEntries * indexFileEntrySize];
                TryLock();
            }

            /// <summary>
            /// Reads totalNumberOfEntries entries at the current file position, sets the available
            /// total and scans them to count reference and defect entries. Zero entries return 0
            /// without reading or scanning. A buffer that is too small throws before anything is
            /// read. Example: 8 entries of 50 bytes read 400 bytes.
            /// </summary>
            internal uint Read(int hFile, ulong totalNumberOfEntries, uint entrySize)
            {
                var size = (uint) (totalNumberOfEntries * entrySize);
                if (size == 0)
                    return 0;
                if ((ulong) indexEntries.Length < size)
                    throw new Exception($"Not enough memory reserved to read {totalNumberOfEntries} entries of size {entrySize}. Need {size} bytes but available only {indexEntries.Length} bytes.");
                _currentEntryIndex = 0;

                uint lpNumberOfBytesRead;
                var readResult = Kernel32.ReadFile(hFile,
                    _dataPtr,
                    size,
                    out lpNumberOfBytesRead,
                    IntPtr.Zero);

                if (readResult == false || lpNumberOfBytesRead != totalNumberOfEntries * entrySize)
                    throw new Exception("Read index file entries failed: not all data are successfully read!");

                _availableTotalNumberOfEntries = totalNumberOfEntries;
                Scan();
                
                return lpNumberOfBytesRead;
            }

            /// <summary>
            /// Walks every available entry with a temporary cursor, and each stored entry number
            /// must equal its slot position. An entry counts as a reference when IsReference holds,
            /// so classification follows the reference number and lane bits, not the stored type
            /// field. The shared slot index moves during the walk and is reset to 0 at the end.
            /// </summary>
            private void Scan()
            {
                _availableNumberOfReferenceEntries = 0;
                _availableNumberOfDefectEntries = 0;
            
                MoveToFirst();

                EntryData tmp = new EntryData(this);
                ulong entryNumberExpected = 0;
                while (tmp.ReadNext())
                {
                    if (tmp.CurrentEntryNumber != entryNumberExpected)
                        throw new Exception("Inconsistence detected during scan of index file: entry number does not mach expected number.");

                    if (tmp.IsReference) _availableNumberOfReferenceEntries++; else _availableNumberOfDefectEntries++;
                    entryNumberExpected++;
                }

                MoveToFirst();
            }
        
            internal void MoveToFirst()
            {
                _currentEntryIndex = 0;
            }

            /// <summary>
            /// Lets the index reach maxNumberOfEntries, one past the last slot; SetData refuses to
            /// write there.
            /// </summary>
            internal void MoveNext()
            {
                if (_currentEntryIndex >= maxNumberOfEntries)
                    throw new Exception("Max number of entries for index file reached.");

                _currentEntryIndex++;
            }

            /// <summary>
            /// This method and the two below throw instead of counting past capacity.
            /// </summary>
            internal void IncrementAvailableTotalEntries()
            {
                if (_availableTotalNumberOfEntries >= maxNumberOfEntries)
                    throw new Exception("Max number of entries for index file reached.");

                _availableTotalNumberOfEntries++;
            }

            internal void IncrementAvailableReferenceEntries()
            {
                // The limit applies to reference and defect entries together, not to each kind
                // alone.
                if (_availableNumberOfReferenceEntries + _availableNumberOfDefectEntries >= maxNumberOfEntries)
                    throw new Exception("Max number of reference entries for index file reached.");

                _availableNumberOfReferenceEntries++;
            }

            internal void IncrementAvailableDefectEntries()
            {
                if (_availableNumberOfReferenceEntries + _availableNumberOfDefectEntries >= maxNumberOfEntries)
                    throw new Exception("Max number of reference defect for index file reached.");

                _availableNumberOfDefectEntries++;
            }

            private void TryLock()
            {
                if (_dataPtr != IntPtr.Zero)
                    return;

                _dataGch = GCHandle.Alloc(indexEntries, GCHandleType.Pinned);
                _dataPtr = _dataGch.AddrOfPinnedObject();
            }

            private void TryUnlock()
            {
                if (_dataPtr == IntPtr.Zero)
                    return;

                _dataGch.Free();
                _dataPtr = IntPtr.Zero;
            }
        }

        #endregion
        
        #region EntryData class 

        /// <summary>
        /// Cursor over an EntriesData buffer that converts between one slot and its fields. The
        /// slot holds the entry number (8 bytes), then the type (2 bytes), so processed line,
        /// repeat number, film position and the packed ulong start at offsets 10, 18, 26 and 34. A
        /// reserved zero ulong ends it at 50 bytes.
        /// </summary>
        public class EntryData
        {
            public const uint noDefectiveLanes = 0;

            /// <summary>
            /// 8 + 2 + 4 * 8 = 42 bytes of fields; one reserved ulong makes the entry 50 bytes.
            /// </summary>
            public const int indexFileCurrentVersionEntryDataSize = sizeof(ulong) + sizeof(ushort) + 4*sizeof(ulong);
            public const int indexFileCurrentVersionEntryReservedLong = 1;
            public const int indexFileCurrentVersionEntrySize = indexFileCurrentVersionEntryDataSize + indexFileCurrentVersionEntryReservedLong * sizeof(ulong) ;

            /// <summary>
            /// Replaced by the buffer's entry size in the constructor, so offsets follow the size
            /// read from a file.
            /// </summary>
            public readonly uint indexFileEntrySize = indexFileCurrentVersionEntrySize;

            private readonly EntriesData dataEntries;

            private nqDefectFileEntryType currentEntryType;
            internal ulong currentEntryNumber;
            internal ulong currentProcessedLine;
            internal ulong currentRepeatNumber;
            internal ulong defectFilmPosition;
            internal uint defectiveLanes;
            // for defect entries the reference entry number must be the current number of the encoded reference frame
            // for reference entries the reference entry number must be the current entry number, the flag defectiveLanes must be 0
            private uint referenceEntryNumber;

            internal EntryData(EntriesData aEntries)
            {
                dataEntries = aEntries;
                indexFileEntrySize = aEntries.indexFileEntrySize;
            }

            public ulong CurrentEntryNumber
            {
                get { return currentEntryNumber; }
            }

            public uint CurrentReferenceNumber
            {
                get { return referenceEntryNumber; }
            }

            /// <summary>
            /// Example: slot 4 with reference 4 and lanes 0 is a reference; slot 5 with reference 4
            /// is a defect, as is any entry whose lanes are not 0.
            /// </summary>
            public bool IsReference
            {
                get { return referenceEntryNumber == currentEntryNumber && defectiveLanes == noDefectiveLanes; }
            }

            public nqDefectFileEntryType Type
            {
                get { return currentEntryType; }
            }

            public ulong DefectFilmPosition
            {
                get { return defectFilmPosition; }
            }

            /// <summary>
            /// Address of the slot at the shared CurrentEntryIndex, not of the entry this cursor
            /// last read; index 3 with 50-byte entries gives +150.
            /// </summary>
            private unsafe IntPtr dataPtr
            {
                get { return dataEntries.DataPtr + (int) (dataEntries.CurrentEntryIndex * indexFileEntrySize); }
            }

            /// <summary>
            /// Sets the fields and encodes them into the slot at the shared index. The entry number
            /// is taken from that index, so it matches the slot position Scan checks later.
            /// </summary>
            internal unsafe void SetData(nqDefectFileEntryType aCurrentEntryType, ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, ulong aDefectFilmIndex, uint aDefectiveLanes, uint aReferenceEntryNumber)
            {
                // Checked before the entry is written, which would land past the buffer's end.
                if (dataEntries.CurrentEntryIndex >= dataEntries.maxNumberOfEntries)
                    throw new Exception("Max number of entries for index file reached.");

                currentEntryNumber = dataEntries.CurrentEntryIndex;
                currentEntryType = aCurrentEntryType;
                currentProcessedLine = aCurrentProcessedLine;
                currentRepeatNumber = aCurrentRepeatNumber;
                defectiveLanes = aDefectiveLanes;
                defectFilmPosition = aDefectFilmIndex;
                referenceEntryNumber = aReferenceEntryNumber;

                ulong* p = (ulong*) dataPtr;

                *p = currentEntryNumber;
                p++;
                *((ushort*)p) = (ushort) aCurrentEntryType;
                // Steps past the 2-byte type, so the next ulong starts at byte 10 of the slot.
                p = (ulong*) (((ushort*) p) + 1);
                *p = currentProcessedLine;
                p++;
                *p = currentRepeatNumber;
                p++;
                *p = defectFilmPosition;
                p++;
                // Example: reference 4 and lanes 40 (0x28) give 0x0000000400000028.
                var bitmask = (ulong) referenceEntryNumber << 32 | defectiveLanes;
                *p = bitmask;
                p++;

                for (int i = 0; i < indexFileCurrentVersionEntryReservedLong; i++)
                {
                    *p = 0x0;
                    p++;
                }
            }

            /// <summary>
            /// Writes the slot at the shared index, the one SetData just filled, at the current
            /// file position; the write methods therefore call it before MoveNext.
            /// </summary>
            internal unsafe uint Write(int hFile)
            {
                uint lpNumberOfBytesWritten;

                bool writeResult = Kernel32.WriteFile(
                    hFile,
                    dataPtr,
                    indexFileCurrentVersionEntrySize,
                    out lpNumberOfBytesWritten,
                    IntPtr.Zero);

                if (writeResult == false || lpNumberOfBytesWritten != indexFileCurrentVersionEntrySize)
                    throw new Exception("Write index file entry failed: not all data are successfully written!");

                return lpNumberOfBytesWritten;
            }

            /// <summary>
            /// Decodes the slot at the shared index and advances that index; returns false once the
            /// index reaches the available count, which ends Scan's loop.
            /// </summary>
            internal bool ReadNext()
            {
                if (dataEntries.CurrentIndexAvailable == false)
                    return false;

                GetData(dataPtr);
                dataEntries.MoveNext();

                return true;
            }

            /// <summary>
            /// Decodes slot readIndex directly and leaves the shared index unchanged. Returns false
            /// if the buffer is unpinned (DataPtr zero) or, with doAvailabilityCheck, if readIndex
            /// is not below the available count.
            /// </summary>
            internal bool GotoAndRead(ulong readIndex, bool doAvailabilityCheck)
            {
                if (doAvailabilityCheck && dataEntries.IndexAvailable((uint) readIndex) == false)
                    return false;

                if (dataEntries.DataPtr == IntPtr.Zero)
                    return false;

                IntPtr entryPtr = dataEntries.DataPtr + ((int) readIndex * (int) indexFileEntrySize);
                
                GetData(entryPtr);
                
                return true;
            }

            /// <summary>
            /// Decodes like GotoAndRead but without either check, so the caller must pass an index
            /// inside the buffer.
            /// </summary>
            public void DangerousSetPosition(ulong readIndex)
            {
                IntPtr entryPtr = dataEntries.DataPtr + ((int)readIndex * (int)indexFileEntrySize);

                GetData(entryPtr);
            }

            /// <summary>
            /// Mirror of SetData's layout; the reserved ulong is not read.
            /// </summary>
            private unsafe void GetData(IntPtr dataPtr)
            {
                ulong* p = (ulong*) dataPtr;
                    
                currentEntryNumber = *p;
                p++;
                currentEntryType = (nqDefectFileEntryType) (*((ushort*) p));
                p = (ulong*) (((ushort*) p) + 1);
                currentProcessedLine = *p;
                p++;
                currentRepeatNumber = *p;
                p++;
                defectFilmPosition = *p;
                p++;
                var bitmask = *p;
                // Low 32 bits hold the lanes, high 32 bits the reference number.
                defectiveLanes = (uint) (bitmask & 0xFFFFFFFF);
                referenceEntryNumber = (uint) (bitmask >> 32);
            }
        }
        #endregion
    }
}
