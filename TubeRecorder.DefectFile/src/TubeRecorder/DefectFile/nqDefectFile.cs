/*
 * Writes and reads a binary defect file (.tdf): a fixed 104-byte header followed by variable-size
 * entries. Each entry is either a reference image or a defect record with per-lane statistics and
 * packed blob data, and a companion nqDefectIndexFile is kept in step. The writing constructor
 * creates the file and header. WriteEntry then appends a reference entry whenever the reference
 * key changes, followed by a defect entry that points back at it, and updates the header counters
 * and the index with each entry's file offset. The reading constructor loads the header, walks
 * every entry checking it against the index and the header totals, then serves random access by
 * entry number through the index or a sequential scan after Rewind. A shared instance reuses the
 * writer's HeaderData and entry counters so it can read while writing continues, and one pinned
 * EntryData per instance is the working buffer for building and parsing entries.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using Microsoft.Win32.SafeHandles;
using TubeInterop;
using TubeRecorder.DefectFile.Index;
using System.ComponentModel;
using System.Security.Permissions;
using TubeSpeedAlgorithms;
using Native;
using TubeContracts.Enums;
using TubeSystem;
using TubeSystem.Objects.Orders;

namespace TubeRecorder.DefectFile
{
  public class nqDefectFile : IDisposable
  {
    /// <summary>
    /// Each constructor sets Mode: fmWrite for the creating constructor, fmRead for the path-based
    /// reading one, fmShared for CreateSharedReadOnlyInstance and fmService for the service
    /// constructor. Dispose uses fmShared to leave the borrowed header alone.
    /// </summary>
    public enum nqDefectFileMode
    {
      fmRead = 0x0,
      fmWrite = 0x1,
      fmShared = 0x2,
      fmService = 0x3,
      Closed = 0x4
    }
    public readonly nqDefectFile.nqDefectFileMode Mode;

    private bool disposed;
    private readonly string fileName;
    /// <summary>
    /// Held by reference by any shared read-only instance, so counters the writer increments are
    /// seen by readers at once. It is null in service mode, which is why Dispose tests it for null.
    /// </summary>
    private readonly nqDefectFile.HeaderData defectFileHeader;
    /// <summary>
    /// Entry cursor and the counts of available entries. On a shared instance it forwards the
    /// counts to the writer's EntriesData, so a reader can only move up to what has been written so
    /// far.
    /// </summary>
    private readonly nqDefectFile.EntriesData defectFileEntries;
    /// <summary>
    /// Single working entry whose pinned buffers are filled by SetReferenceData or SetDefectData
    /// before a write, and by FileReadHeaders and the data reads when reading. CurrentEntry exposes
    /// it.
    /// </summary>
    private readonly nqDefectFile.EntryData defectFileEntry;
    private readonly uint referenceWidthInPixels;
    private readonly uint referenceHeightInPixels;
    private readonly uint referenceBytesPerPixel = 4;
    /// <summary>
    /// Each written entry adds an index record holding its byte offset in this file. Random reads
    /// look the offset up here before seeking, and ScanEntries compares every entry with its
    /// record.
    /// </summary>
    protected readonly nqDefectIndexFile indexFile;
    private readonly SafeFileHandle defectDataW;
    /// <summary>
    /// Raw handle values of the SafeFileHandles, in the form the Kernel32 wrappers take. A writer
    /// only sets hFileW; the reading, shared and service instances only set hFileR.
    /// </summary>
    protected readonly int hFileW;
    private readonly SafeFileHandle defectDataR;
    private readonly int hFileR;
    /// <summary>
    /// Key (reference processed line, reference repeat number) of the last reference entry written.
    /// Both start at ulong.MaxValue, so the first WriteEntry call writes a reference entry unless
    /// the caller passes ulong.MaxValue for both parts of the key.
    /// </summary>
    private ulong currentReferenceProcessedLine = ulong.MaxValue;
    private ulong currentReferenceRepeatNumber = ulong.MaxValue;
    /// <summary>
    /// Registration qualities that the DefectFileCreateTest methods pass to WriteEntry. The first
    /// goes into the reference entry and the second into each defect entry.
    /// </summary>
    private double regQualityReference = 1.0f;
    private double regQualityDefect = 0.8;

    #region TempData
    /// <summary>
    /// Per-lane areas used as the divisor of SetDefectData's error density when
    /// DefectFileCreateTestInspectionEntries gets no lane areas. With 128 per lane, 32 defect
    /// pixels give 32 * 10000 / 128 * 10000 = 25000000.
    /// </summary>
    private int[] laneAreas = new int[32]
    {
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128,
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128, 
            128,
            128, 
            128, 
            128, 
            128, 
            128
    };

    /// <summary>
    /// These per-lane arrays are passed to WriteEntry by DefectFileCreateInspectionEntry and
    /// DefectFileCreateTestInspectionEntries for every entry. SetDefectData copies the value of
    /// each defective lane into that lane's record by real lane number. For example, lane 3 gets
    /// attribute 4, total blobs 1004 and stored blobs 2004.
    /// </summary>
    private uint[] laneAttributes = new uint[32]
    {
            1, 
            2, 
            3, 
            4, 
            5, 
            6, 
            7, 
            8, 
            9, 
            10, 
            11, 
            12, 
            13, 
            14, 
            15, 
            16, 
            17, 
            18, 
            19, 
            20, 
            21, 
            22, 
            23, 
            24, 
            25, 
            26, 
            27, 
            28, 
            29, 
            30, 
            31, 
            32
    };

    private uint[] laneTotalBlobs = new uint[32]
    {
            1001, 
            1002, 
            1003, 
            1004, 
            1005, 
            1006, 
            1007, 
            1008, 
            1009, 
            10010, 
            10011, 
            10012, 
            10013, 
            10014, 
            10015, 
            10016, 
            10017, 
            10018, 
            10019,
            10020,
            10021,
            10022,
            10023,
            10024,
            10025,
            10026,
            10027,
            10028,
            10029,
            10030,
            10031,
            10032
    };

    private uint[] laneStoredBlobs = new uint[32]
    {
            2001, 
            2002, 
            2003, 
            2004, 
            2005, 
            2006, 
            2007, 
            2008, 
            2009, 
            20010, 
            20011, 
            20012, 
            20013, 
            20014, 
            20015, 
            20016, 
            20017, 
            20018, 
            20019, 
            20020, 
            20021, 
            20022, 
            20023, 
            20024, 
            20025, 
            20026, 
            20027, 
            20028, 
            20029, 
            20030, 
            20031, 
            20032
    };

    /// <summary>
    /// Default (zero) flags, written as the first word of every lane record that
    /// DefectFileCreateInspectionEntry and DefectFileCreateTestInspectionEntries produce.
    /// </summary>
    private nqDefectLaneFlags[] laneFlags = new nqDefectLaneFlags[32];
    #endregion
    private const string defaultFileExtension = ".tdf";
    public readonly string FilePath;
    /// <summary>
    /// Loop bounds for SetDefectData. Lanes 1 up to, but excluding, the first value are examined,
    /// and for each lane rows 0 up to the second value of the pixel-defect table are summed. Only
    /// the writing and service constructors set them.
    /// </summary>
    private readonly int nqConst_MaxNoOfLanesForSIMDAlgorithms;
    private readonly int nqConst_MaxImagesPerLane;
    private readonly byte[] defectEntryBlobsData;
    private readonly byte[] defectEntryReferenceData;
    /// <summary>
    /// Entry number of the latest reference entry. It is stored in the upper 32 bits of each
    /// following defect entry's packed reference field, so readers can load the matching reference
    /// first.
    /// </summary>
    private uint currentIndexOfReferenceEntry;

    #region Data Access

    /// <summary>
    /// Header-backed counters. On a shared instance they read the writer's live HeaderData, so they
    /// include entries written after the shared instance was made.
    /// </summary>
    public uint NumberOfActiveLanes { get { return defectFileHeader.numberOfActiveLanes; } }
    public ulong TotalNumberOfEntries { get { return defectFileHeader.defectFileTotalNumberOfEntries; } }
    public ulong NumberOfReferenceEntries { get { return defectFileHeader.defectFileNumberOfReferenceEntries; } }
    public ulong NumberOfDefectEntries { get { return defectFileHeader.defectFileNumberOfDefectEntries; } }
    public uint MaxColumns { get { return defectFileHeader.referenceEntryMaxColumnsInUse; } }
    public uint MaxRows { get { return defectFileHeader.referenceEntryMaxRowsInUse; } }
    public nqDefectFile.HeaderData Header { get { return defectFileHeader; } }
    public nqDefectFile.EntryData CurrentEntry { get { return defectFileEntry; } }
    public uint MaxSizeOfStoredBlobsData { get { return defectFileHeader.maxSizeOfStoredBlobsData; } }
    public uint MaxSizeOfStoredReferenceData { get { return defectFileHeader.maxSizeOfStoredReferenceData; } }
    public ulong TotalSize { get { return defectFileHeader.defectFileTotalSize; } }
    public string FileName { get { return fileName; } }
    /// <summary>
    /// Resolves the combined FilePath/FileName to an absolute path with Path.GetFullPath and
    /// returns only its directory part.
    /// </summary>
    public string RealFilePath
    {
      get
      {
        return Path.GetDirectoryName(Path.GetFullPath(Path.Combine(FilePath, FileName)));
      }
    }

    #endregion

    #region File Open and Close

    /// <summary>
    /// Standard dispose pattern. Dispose(true) releases handles and buffers, and suppressing
    /// finalization keeps the finalizer from running Dispose(false) later.
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Idempotent through the disposed flag. Managed members are released only when disposing,
    /// while the header rewrite below also runs from the finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        // A writer (write handle open, no read handle) seeks to offset 0 and rewrites the header.
        // This puts the counters, total size and maxima accumulated by WriteEntry into the file,
        // since the header written by the constructor still holds the values from before the first
        // entry.
        if (defectDataW != null && defectDataR == null)
        {
          defectFileHeader.WriteAtBegin(hFileW);
        }
        if (disposing)
        {
          // dispose other resources when no other thread doesn't access
          if (defectFileHeader != null && Mode != nqDefectFileMode.fmShared)
          {
            // A shared instance holds the writer's HeaderData, so only the owning instance unpins
            // it. Service mode has no header at all, hence the null test.
            defectFileHeader.Dispose();
          }
          if (defectDataW != null)
          {
            defectDataW.Dispose();
          }
          if (defectDataR != null)
          {
            defectDataR.Dispose();
          }
          // A shared instance owns its own index instance from CreateSharedReadOnlyInstance, so
          // disposing it here does not affect the writer's index.
          if (indexFile != null)
          {
            indexFile.Dispose();
          }
          if (defectFileEntry != null)
          {
            defectFileEntry.Dispose();
          }
        }
        disposed = true;
      }
    }

    ~nqDefectFile()
    {
      // Do not re-create Dispose clean-up code here.
      // Calling Dispose(false) is optimal in terms of
      // readability and maintainability.
      Dispose(false);
    }

    // write access
    public nqDefectFile(int aNqConst_MaxNoOfLanesForSIMDAlgorithms, int aNqConst_MaxImagesPerLane, // max values
                        string aFilePath,
                        string aFileName,
                        uint aMaxNumberOfEntries,
                        nqReferenceEntryPixelFormat aReferenceEntryPixelFormat,
                        uint aNumberOfActiveLanes,
                        uint aReferenceEntryWidthInPixels,
                        uint aReferenceEntryHeightInPixels,
                        DateTime? aUtcNow = null)
    {
      // Creating constructor. It sets the lane and image limits, builds a fresh header and entry
      // buffers, creates or truncates the file, writes the initial header and opens a new index
      // file with the same capacity. The order matters: the header must be written before any
      // entry so the first entry lands at offset 104.
      nqConst_MaxNoOfLanesForSIMDAlgorithms = aNqConst_MaxNoOfLanesForSIMDAlgorithms;
      nqConst_MaxImagesPerLane = aNqConst_MaxImagesPerLane;
      Mode = nqDefectFileMode.fmWrite;
      referenceWidthInPixels = aReferenceEntryWidthInPixels;
      referenceHeightInPixels = aReferenceEntryHeightInPixels;
      // Bytes per reference pixel, taken from the pixel format. WriteEntry multiplies it by
      // columns and rows to size each reference image.
      referenceBytesPerPixel = nqReferenceEntryBytesPerPixels.Value(aReferenceEntryPixelFormat);
      FilePath = aFilePath;
      // The directory and name are combined and the extension forced to .tdf. For example,
      // directory "dir" with name "run" or "run.bin" gives "dir\run.tdf".
      fileName = Path.ChangeExtension(Path.Combine(aFilePath, aFileName), defaultFileExtension);
      // A null array makes HeaderData allocate and pin its own buffer of
      // defectFileCurrentVersionHeaderSize (104) bytes.
      defectFileHeader = new nqDefectFile.HeaderData(aReferenceEntryPixelFormat, aNumberOfActiveLanes, aReferenceEntryWidthInPixels, aReferenceEntryHeightInPixels, null);
      defectFileEntries = new nqDefectFile.EntriesData(aMaxNumberOfEntries);
      // Entry sizes come from the current-version constants (94-byte entry info, 24-byte lane
      // info), because EntriesData(uint) supplies them.
      defectFileEntry = new nqDefectFile.EntryData(defectFileEntries.defectFileEntryInfoSize, defectFileEntries.defectFileLaneInfoSize);
      // The timestamp is aUtcNow when given, otherwise the current UTC time. Ticks and the local
      // copy are derived from it, and the same value is passed to the index file so both files
      // carry one creation time.
      defectFileHeader.defectFileUtcTime = aUtcNow ?? (defectFileHeader.defectFileUtcTime = DateTime.UtcNow);
      defectFileHeader.defectFileUtcTimeTicks = defectFileHeader.defectFileUtcTime.Ticks;
      defectFileHeader.defectFileLocalTime = defectFileHeader.defectFileUtcTime.ToLocalTime();
      // CreateAlways truncates an existing file of the same name. Sharing Read lets shared or
      // service instances open it for reading while this handle writes.
      defectDataW = Kernel32.CreateFile(fileName,
              Kernel32.EFileAccess.GenericRead | Kernel32.EFileAccess.GenericWrite,
              Kernel32.EFileShare.Read, IntPtr.Zero, Kernel32.ECreationDisposition.CreateAlways,
              Kernel32.EFileAttributes.Normal, IntPtr.Zero);
      // On failure the finalizer is suppressed as well. Otherwise Dispose(false) would see a write
      // handle without a read handle and try to write the header through an unusable handle.
      if (defectDataW.IsInvalid)
      {
        defectDataW.Dispose();
        GC.SuppressFinalize(this);
        throw new IOException($"Defect file {fileName} could not be created.");
      }
      hFileW = defectDataW.DangerousGetHandle().ToInt32();
      // Writes the 104-byte header at offset 0 and raises defectFileTotalSize from 0 to 104. That
      // total is the running end-of-file offset at which WriteEntry places each new entry.
      WriteHeader(hFileW);
      // The index file gets the same path, name and capacity, so each entry number written here
      // has a slot there.
      indexFile = new nqDefectIndexFile(aFilePath, aFileName, aMaxNumberOfEntries, aUtcNow ?? defectFileHeader.defectFileUtcTime);
    }

    // Create shared read-only instance of the live writing instance to perform data access without need to lock critical region
    private nqDefectFile(nqDefectFile aReferenceInstance)
    {
      // Shared read-only constructor. It borrows the writer's HeaderData and entry counters, opens
      // its own read handle and index view, and positions the read pointer just after the header.
      Mode = nqDefectFileMode.fmShared;
      FilePath = aReferenceInstance.FilePath;
      fileName = aReferenceInstance.fileName;
      defectFileHeader = aReferenceInstance.defectFileHeader;
      // ShareReadWrite is needed because the writer already holds the file with write access.
      // Win32 refuses a second open whose share mode does not allow the existing access.
      defectDataR = Kernel32.CreateFile(fileName,
              Kernel32.EFileAccess.GenericRead, Kernel32.EFileShare.ReadWrite, IntPtr.Zero, Kernel32.ECreationDisposition.OpenExisting,
              Kernel32.EFileAttributes.Normal, IntPtr.Zero);
      IntPtr intPtr = defectDataR.DangerousGetHandle();
      hFileR = intPtr.ToInt32();
      referenceBytesPerPixel = aReferenceInstance.referenceBytesPerPixel;
      // This EntriesData reads its counts through the writer's object, so MoveNext and
      // CurrentIndexAvailable stop at the entries written so far.
      defectFileEntries = new EntriesData(aReferenceInstance.defectFileEntries);
      indexFile = aReferenceInstance.indexFile.CreateSharedReadOnlyInstance();
      long newFilePointer;
      // Puts the read pointer at the first entry for sequential ReadHeadersAndNext. The check
      // throws if the header size could not be reached.
      Kernel32.SetFilePointerEx(hFileR, defectFileHeader.defectFileHeaderSize, out newFilePointer, Kernel32.MoveMethod.FileBegin);
      if (newFilePointer != defectFileHeader.defectFileHeaderSize)
        throw new Exception("Defect file: can't reach position after the header - file has no entries or is corrupted.");
      defectFileEntry = new EntryData(defectFileEntries.defectFileEntryInfoSize, defectFileEntries.defectFileLaneInfoSize);
    }

    /// <summary>
    /// Gives a reader that works on the live file without locking the writer; the caller owns and
    /// disposes the returned instance.
    /// </summary>
    public nqDefectFile CreateSharedReadOnlyInstance()
    {
      return new nqDefectFile(this);
    }

    /// <summary>
    /// Reading constructor. It loads the header, opens the index, compares the index counts with
    /// the header counts, scans every entry to re-derive counts and maxima, and compares those too.
    /// Any mismatch throws before the instance is usable.
    /// </summary>
    public nqDefectFile(string aFilePath, string aFileName, bool aReadShareable = false)
    {
      Mode = nqDefectFileMode.fmRead;
      FilePath = aFilePath;
      fileName = Path.ChangeExtension(Path.Combine(aFilePath, aFileName), defaultFileExtension);
      // Zero sizes and refUnknown are overwritten by ReadHeader below. A null array again gives a
      // 104-byte buffer, which limits the header size Read accepts.
      defectFileHeader = new nqDefectFile.HeaderData(nqReferenceEntryPixelFormat.refUnknown, 0, 0, 0, null);
      // With aReadShareable the file may also be opened for reading elsewhere; without it, this
      // handle is exclusive.
      defectDataR = Kernel32.CreateFile(fileName,
              Kernel32.EFileAccess.GenericRead,
              aReadShareable ? Kernel32.EFileShare.Read : Kernel32.EFileShare.FileShareNone, IntPtr.Zero, Kernel32.ECreationDisposition.OpenExisting,
              Kernel32.EFileAttributes.Normal, IntPtr.Zero);
      if (defectDataR.IsInvalid)
      {
        string msg = new Win32Exception(Marshal.GetLastWin32Error()).Message;
        throw new ArgumentException(string.Format("File '{0}' can't be opened for Read: {1}", fileName, msg));
      }
      IntPtr intPtr = defectDataR.DangerousGetHandle();
      hFileR = intPtr.ToInt32();
      // Returns the number of header bytes consumed, which equals the stored header size and is
      // the offset of the first entry used by ScanEntries.
      uint headerSizeRead = ReadHeader(hFileR);
      referenceBytesPerPixel = nqReferenceEntryBytesPerPixels.Value(defectFileHeader.referenceEntryPixelFormat);
      // Capacity is the header's entry total, and the entry and lane info sizes come from the file
      // rather than the current-version constants.
      defectFileEntries = new EntriesData((uint)defectFileHeader.defectFileTotalNumberOfEntries, defectFileHeader.defectFileEntryInfoSize, defectFileHeader.defectFileLaneInfoSize);
      indexFile = new nqDefectIndexFile(aFilePath, aFileName);
      // The three index counts must equal the header counts before scanning, because ScanEntries
      // reads one index record per header entry.
      if (indexFile.TotalNumberOfEntries != TotalNumberOfEntries)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: total number {0} of entries in index file does not mach expected number {1} in defect file.",
                indexFile.TotalNumberOfEntries, TotalNumberOfEntries));
      }
      if (indexFile.NumberOfReferenceEntries != NumberOfReferenceEntries)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: number {0} of reference entries in index file does not mach expected number {1} of reference entries in defect file.",
                indexFile.NumberOfReferenceEntries, NumberOfReferenceEntries));
      }
      if (indexFile.NumberOfDefectEntries != NumberOfDefectEntries)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: number {0} of defect entries in index file does not mach expected number {1} of defect entries in defect file.",
                indexFile.NumberOfDefectEntries, NumberOfDefectEntries));
      }
      uint maxSizeOfStoredBlobsData;
      uint maxSizeOfStoredReferenceData;
      uint referenceEntryMaxColumnsInUse;
      uint referenceEntryMaxRowsInUse;
      // Walks every entry from the first one, checking each against its index record and returning
      // the maxima seen. It leaves the read pointer at the end of the last entry.
      defectFileEntries.ScanEntries(hFileR,
                                    headerSizeRead,
                                    indexFile,
                                    defectFileHeader.defectFileTotalNumberOfEntries,
                                    defectFileHeader.defectFileEntryInfoSize,
                                    defectFileHeader.defectFileLaneInfoSize,
                                    out maxSizeOfStoredBlobsData,
                                    out maxSizeOfStoredReferenceData,
                                    out referenceEntryMaxColumnsInUse,
                                    out referenceEntryMaxRowsInUse);
      // The scanned counts and maxima must reproduce what the writer stored in the header. The
      // header is only rewritten on the writer's dispose, so a file whose header is older than its
      // last entries fails here.
      if (defectFileEntries.TotalNumberOfEntriesAvailable != defectFileHeader.defectFileTotalNumberOfEntries)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: total number {0} of available entries does not mach expected number {1}.",
            defectFileEntries.TotalNumberOfEntriesAvailable, defectFileHeader.defectFileTotalNumberOfEntries));
      }
      if (defectFileEntries.NumberOfReferenceEntriesAvailable != defectFileHeader.defectFileNumberOfReferenceEntries)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: number {0} of available reference entries does not mach expected number {1}.",
            defectFileEntries.NumberOfReferenceEntriesAvailable, defectFileHeader.defectFileNumberOfReferenceEntries));
      }
      if (defectFileEntries.NumberOfDefectEntriesAvailable != defectFileHeader.defectFileNumberOfDefectEntries)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: number {0} of available defect entries does not mach expected number {1}.",
            defectFileEntries.NumberOfDefectEntriesAvailable, defectFileHeader.defectFileNumberOfDefectEntries));
      }
      if (maxSizeOfStoredBlobsData != defectFileHeader.maxSizeOfStoredBlobsData)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: maximum size {0} of stored blobs data for repeat does not mach expected number {1}.",
            maxSizeOfStoredBlobsData, defectFileHeader.maxSizeOfStoredBlobsData));
      }
      if (maxSizeOfStoredReferenceData != defectFileHeader.maxSizeOfStoredReferenceData)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: maximum size {0} of stored reference data for repeat does not mach expected number {1}.",
            maxSizeOfStoredReferenceData, defectFileHeader.maxSizeOfStoredReferenceData));
      }
      if (referenceEntryMaxColumnsInUse != defectFileHeader.referenceEntryMaxColumnsInUse)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: maximum number of columns in use {0} of stored reference for repeat does not mach expected number {1}.",
            referenceEntryMaxColumnsInUse, defectFileHeader.referenceEntryMaxColumnsInUse));
      }
      if (referenceEntryMaxRowsInUse != defectFileHeader.referenceEntryMaxRowsInUse)
      {
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: maximum number of rows in use {0} of stored reference for repeat does not mach expected number {1}.",
            referenceEntryMaxRowsInUse, defectFileHeader.referenceEntryMaxRowsInUse));
      }
      long newFilePointer;
      // ScanEntries left the file pointer at the end of the data, so it is moved back to the first
      // entry for sequential reads.
      Kernel32.SetFilePointerEx(hFileR, defectFileHeader.defectFileHeaderSize, out newFilePointer, Kernel32.MoveMethod.FileBegin);
      if (newFilePointer != defectFileHeader.defectFileHeaderSize)
        throw new Exception("Defect file: can't reach position after the header - file has no entries or is corrupted.");
      defectFileEntry = new EntryData(defectFileEntries.defectFileEntryInfoSize, defectFileEntries.defectFileLaneInfoSize);
    }

    // ServiceInstance
    public nqDefectFile(int aNqConst_MaxNoOfLanesForSIMDAlgorithms, int aNqConst_MaxImagesPerLane, // max values
                        string aFilePath,
                        string aFileName,
                        uint aMaxNumberOfEntries,
                        nqReferenceEntryPixelFormat aReferenceEntryPixelFormat)
    {
      // Service constructor. There is no header (defectFileHeader stays null); the file is opened
      // read-only with read/write sharing and the index is created from capacity alone.
      nqConst_MaxNoOfLanesForSIMDAlgorithms = aNqConst_MaxNoOfLanesForSIMDAlgorithms;
      nqConst_MaxImagesPerLane = aNqConst_MaxImagesPerLane;
      Mode = nqDefectFileMode.fmService;
      referenceWidthInPixels = 0;
      referenceHeightInPixels = 0;
      referenceBytesPerPixel = nqReferenceEntryBytesPerPixels.Value(aReferenceEntryPixelFormat);
      FilePath = aFilePath;
      fileName = Path.ChangeExtension(Path.Combine(aFilePath, aFileName), defaultFileExtension);
      defectFileHeader = null;
      defectFileEntries = new nqDefectFile.EntriesData(aMaxNumberOfEntries);
      defectFileEntry = new nqDefectFile.EntryData(defectFileEntries.defectFileEntryInfoSize, defectFileEntries.defectFileLaneInfoSize);
      // Fixed to true, so the service handle always allows other readers and a writer on the same
      // file.
      bool isDefectFileShared = true;
      defectDataR = Kernel32.CreateFile(fileName,
              Kernel32.EFileAccess.GenericRead,
              isDefectFileShared ? Kernel32.EFileShare.ReadWrite : Kernel32.EFileShare.FileShareNone,
              IntPtr.Zero, Kernel32.ECreationDisposition.OpenExisting,
              Kernel32.EFileAttributes.Normal, IntPtr.Zero);
      IntPtr intPtr = defectDataR.DangerousGetHandle();
      hFileR = intPtr.ToInt32();
      indexFile = new nqDefectIndexFile(aMaxNumberOfEntries);
    }

    #endregion

    #region IndexFile
    /// <summary>
    /// Delegates to the index file, which creates the returned entry object.
    /// </summary>
    public nqDefectIndexFile.EntryData CreateIndexEntry()
    {
      return indexFile.CreateIndexEntry();
    }
    #endregion

    #region Header File Handling
    /// <summary>
    /// Adds the bytes written (104 for the current version) to the running total size that
    /// positions later entries.
    /// </summary>
    private void WriteHeader(int hFile)
    {
      defectFileHeader.defectFileTotalSize += defectFileHeader.Write(hFile);
    }
    #endregion

    #region Additional Entries File Handling (EntriesData etc.)

    /// <summary>
    /// Appends one defect entry, preceded by a reference entry when the reference key differs from
    /// the last one written. Each entry is written at the current end (defectFileTotalSize). The
    /// entry cursor, the available counts, the header counters and maxima and the index all advance
    /// together, so the reader's consistency checks hold.
    /// </summary>
    private void WriteEntry(int nqConst_MaxNoOfLanesForSIMDAlgorithms, int nqConst_MaxImagesPerLane,
                            ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, nqDefectRepeatFlags aCurrentRepeatFlags, ulong aCustomRepeatAttributes,
                            int[,] aLanePixelDefects, int[] aLaneArea, uint[] aLaneTotalBlobs, uint[] aLaneStoredBlobs, nqDefectLaneFlags[] aLaneFlags, uint[] aLaneAttributes,
                            int aRegX, int aRegY, double aRegQualityReference, double aRegQualityDefect,
                            uint aTotalNumberOfBlobs, uint aNumberOfStoredBlobs, uint aSizeOfStoredBlobsData, IntPtr aBlobsData,
                            ulong aReferenceProcessedLine, ulong aReferenceRepeatNumber, ExclusiveNativeBuffer aReference, uint aTotalNumberOfUsedPixels, WasteOperationControl wasteStates)
    {
      // A new reference entry is written only when the reference line or repeat number changes.
      // Consecutive defect entries with the same key therefore share one reference entry.
      if (currentReferenceProcessedLine != aReferenceProcessedLine || currentReferenceRepeatNumber != aReferenceRepeatNumber)
      {
        // The buffer is locked while its memory pointer and geometry are used for the write and
        // unlocked right after.
        aReference.Lock();
        IntPtr aReferenceData = aReference.MemoryPtr;
        uint aWidth = (uint)aReference.Width;
        uint aHeigth = (uint)aReference.Height;
        uint aColumnsInUse = (uint)aReference.ColumnsInUse;
        uint aRowsInUse = (uint)aReference.RowsInUse;
        // Only the used area is stored, packed row by row. For example, 100 rows x 640 columns at
        // 4 bytes per pixel gives 256000 bytes.
        uint aReferenceEntrySizeToCopy = (uint)(aRowsInUse * aColumnsInUse * referenceBytesPerPixel);
        // The reference entry is stamped with the current line and repeat number, not the
        // reference key. The key only decides whether a new reference is needed.
        CurrentEntry.SetReferenceData(defectFileEntries.CurrentEntryIndex, nqDefectFileEntryType.dfeReference,
                                  aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes,
                                  aColumnsInUse, aRowsInUse,
                                  aRegQualityReference,
                                  aReferenceEntrySizeToCopy,
                                  aWidth,
                                  aHeigth);
        CurrentEntry.SetReferenceHeader(aTotalNumberOfUsedPixels);
        // The offset of the entry is taken before the size is added. The index records it, and
        // ScanEntries later checks that each entry really starts there.
        ulong currentIndexPosition = defectFileHeader.defectFileTotalSize;
        // Writes the 94-byte main header, the 256-byte reference header and the image rows, and
        // returns their sum. With the 256000-byte example, 256350 bytes are added to the total.
        defectFileHeader.defectFileTotalSize += CurrentEntry.FileWrite(hFileW,
                                                                       aReferenceData,
                                                                       aReferenceEntrySizeToCopy,
                                                                       aColumnsInUse,
                                                                       aRowsInUse,
                                                                       aReference.Stride,
                                                                       referenceBytesPerPixel);
        aReference.Unlock();

        // The index is captured before MoveNext so the defect entry written below points back at
        // this reference entry.
        currentIndexOfReferenceEntry = defectFileEntries.CurrentEntryIndex;
        defectFileEntries.MoveNext();
        defectFileEntries.IncrementAvailableTotalEntries();
        defectFileEntries.IncrementAvailableReferenceEntries();
        // Maxima over all reference entries. The read constructor recomputes them in ScanEntries
        // and requires equality with these header values.
        if (defectFileHeader.maxSizeOfStoredReferenceData < aReferenceEntrySizeToCopy)
        {
          defectFileHeader.maxSizeOfStoredReferenceData = aReferenceEntrySizeToCopy;
        }
        if (defectFileHeader.referenceEntryMaxRowsInUse < aRowsInUse)
        {
          defectFileHeader.referenceEntryMaxRowsInUse = aRowsInUse;
        }
        if (defectFileHeader.referenceEntryMaxColumnsInUse < aColumnsInUse)
        {
          defectFileHeader.referenceEntryMaxColumnsInUse = aColumnsInUse;
        }
        defectFileHeader.defectFileTotalNumberOfEntries++;
        defectFileHeader.defectFileNumberOfReferenceEntries++;
        currentReferenceProcessedLine = aReferenceProcessedLine;
        currentReferenceRepeatNumber = aReferenceRepeatNumber;
        indexFile.WriteReferenceEntry(aCurrentProcessedLine, aCurrentRepeatNumber, currentIndexPosition);

      }
      // Fills the main header and one 24-byte record per defective lane. The stored reference
      // field is currentIndexOfReferenceEntry, the last reference entry written.
      CurrentEntry.SetDefectData(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane, defectFileEntries.CurrentEntryIndex,
                                 nqDefectFileEntryType.dfeDefect,
                                  aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes,
                                  aLanePixelDefects, aLaneArea, aLaneTotalBlobs, aLaneStoredBlobs, aLaneFlags, aLaneAttributes,
                                  currentIndexOfReferenceEntry,
                                  aRegX, aRegY, aRegQualityDefect,
                                  aTotalNumberOfBlobs, aNumberOfStoredBlobs,
                                  aSizeOfStoredBlobsData,
                                  wasteStates);
      ulong position = defectFileHeader.defectFileTotalSize;
      // Writes the main header plus lane records and then the blob bytes. A zero blob size writes
      // only the header.
      defectFileHeader.defectFileTotalSize += CurrentEntry.FileWrite(hFileW, aBlobsData, aSizeOfStoredBlobsData);
      defectFileEntries.MoveNext();
      defectFileEntries.IncrementAvailableTotalEntries();
      defectFileEntries.IncrementAvailableDefectEntries();
      if (defectFileHeader.maxSizeOfStoredBlobsData < aSizeOfStoredBlobsData)
      {
        defectFileHeader.maxSizeOfStoredBlobsData = aSizeOfStoredBlobsData;
      }
      defectFileHeader.defectFileTotalNumberOfEntries++;
      defectFileHeader.defectFileNumberOfDefectEntries++;
      // The index gets the defective-lane mask as well, and CheckEntryConsistency compares it with
      // the mask in the entry.
      indexFile.WriteDefectEntry(aCurrentProcessedLine, aCurrentRepeatNumber, position, CurrentEntry.defectiveLanes);
    }

    /// <summary>
    /// Fills defectFileHeader from the start of the file and returns the bytes read.
    /// </summary>
    private uint ReadHeader(int hFile)
    {
      return defectFileHeader.Read(hFile);
    }

    /// <summary>
    /// Random read by entry number. The index gives the byte offset, the entry's headers are read,
    /// and its blob data goes into aBlobData, or is skipped when aBlobData is IntPtr.Zero. A
    /// reference entry with a non-zero aBlobData is rejected by FileReadBlobsDataStream.
    /// </summary>
    public bool GotoAndReadEntry(ulong aReadIndex, IntPtr aBlobData)
    {
      UpdateIndexFile();
      if (!indexFile.GotoAndRead(aReadIndex))
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry for current defect entry with number {0} is not available.",
                aReadIndex));
      long newFilePointer;
      // Jumps straight to the offset recorded in the index for this entry.
      Kernel32.SetFilePointerEx(hFileR, (long)indexFile.CurrentEntry.DefectFilmPosition, out newFilePointer, Kernel32.MoveMethod.FileBegin);
      CurrentEntry.FileReadAll(hFileR, aBlobData);
      // Throws when the entry read disagrees with the index record in number, type, line, repeat
      // or lane mask.
      defectFileEntries.CheckEntryConsistency(indexFile.CurrentEntry, CurrentEntry, aReadIndex, indexFile.CurrentEntry.DefectFilmPosition);
      return true;
    }

    /// <summary>
    /// Called before every random read. It does nothing in this class and is virtual, so a derived
    /// class can refresh the index first.
    /// </summary>
    protected virtual void UpdateIndexFile()
    {
      return;
    }

    /// <summary>
    /// Flushes the write handle so the data is on disk before the index stream is handed out.
    /// </summary>
    public Stream GetAllIndexData()
    {
      Kernel32.FlushFileBuffers(hFileW);
      return indexFile.GetRemoteStreamOfAllData();
    }

    public Stream GetNewIndexData()
    {
      Kernel32.FlushFileBuffers(hFileW);
      return indexFile.GetRemoteStreamOfNewData();
    }

    /// <summary>
    /// Random read that also loads the matching reference image. For a defect entry it reads that
    /// entry's reference into ReferenceDataPtr first, then the defect's headers and blobs.
    /// Afterwards CurrentEntry describes the defect, while the reference image and its column and
    /// row counts stay available for AsDefectImageToBuffer.
    /// </summary>
    public bool GotoAndReadEntry(ulong aReadIndex, bool suppressLastUsedReferenceCheck = false)
    {
      UpdateIndexFile();
      if (!indexFile.GotoAndRead(aReadIndex))
        throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry for current defect entry with number {0} is not available.",
                aReadIndex));
      if (indexFile.CurrentEntry.IsReference)
      {
        // A re-read is forced when the caller asks for it or when CurrentEntry's header currently
        // holds a defect entry. In that case the image buffer still holds the reference but the
        // header buffers do not.
        if (CurrentEntry.FileReadAllAsReferenceEntry(hFileR, indexFile.CurrentEntry.DefectFilmPosition, suppressLastUsedReferenceCheck || !CurrentEntry.IsReference) > 0)
        {
          defectFileEntries.CheckEntryConsistency(indexFile.CurrentEntry, CurrentEntry, aReadIndex, indexFile.CurrentEntry.DefectFilmPosition);
        }
      }
      else
      {
        // The defect's index record names its reference entry number, so the index cursor moves to
        // the reference first and back to the defect afterwards.
        uint referenceNumber = indexFile.CurrentEntry.CurrentReferenceNumber;
        if (!indexFile.GotoAndRead(referenceNumber))
        {
          throw new Exception(string.Format("Inconsistence detected during scan of defect file: reference index entry {0} for current defect entry with number {1} is not available.",
              indexFile.CurrentEntry.CurrentReferenceNumber, aReadIndex));
        }
        // A reference already loaded from the same offset is not read again (the result is 0), so
        // defect entries 1 and 2 that share reference 0 read its image only once.
        if (CurrentEntry.FileReadAllAsReferenceEntry(hFileR, indexFile.CurrentEntry.DefectFilmPosition) > 0)
        {
          defectFileEntries.CheckEntryConsistency(indexFile.CurrentEntry, CurrentEntry, referenceNumber, indexFile.CurrentEntry.DefectFilmPosition);
        }
        if (!indexFile.GotoAndRead(aReadIndex))
        {
          throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry for current defect entry with number {0} is not available.",
                  aReadIndex));
        }
        // Read last, so the main header and blob buffer end up holding the defect. ParseMainHeader
        // keeps the reference column and row counts because this entry is not a reference.
        CurrentEntry.FileReadAllAsDefectEntry(hFileR, indexFile.CurrentEntry.DefectFilmPosition);
        defectFileEntries.CheckEntryConsistency(indexFile.CurrentEntry, CurrentEntry, aReadIndex, indexFile.CurrentEntry.DefectFilmPosition);
      }
      return true;
    }

    /// <summary>
    /// Resets the cursor and file pointer to the first entry so ReadHeadersAndNext can scan from
    /// the beginning.
    /// </summary>
    public void Rewind()
    {
      defectFileEntries._currentEntryIndex = 0;
      long newFilePointer;
      Kernel32.SetFilePointerEx(hFileR, defectFileHeader.defectFileHeaderSize, out newFilePointer, Kernel32.MoveMethod.FileBegin);
    }

    /// <summary>
    /// Sequential step: reads the next entry's headers, skips its data and advances the cursor. It
    /// returns false once the cursor reaches the number of available entries.
    /// </summary>
    public bool ReadHeadersAndNext()
    {
      if (!defectFileEntries.CurrentIndexAvailable)
        return false;

      CurrentEntry.FileReadHeaders(hFileR);
      CurrentEntry.FileSkipBlobsDataStream(hFileR);
      defectFileEntries.MoveNext();
      return true;
    }

    #endregion

    /// <summary>
    /// Builds a reference buffer of the given size with random contents and 640 x 100 pixels in
    /// use, then writes the three-entry sequence of DefectFileCreateTestEntries with it.
    /// </summary>
    public void DefectFileCreateTest(int aWidth, int aHeight)
    {
      ExclusiveNativeBuffer refBuffer = new ExclusiveNativeBuffer(0, aWidth, aHeight, false);
      refBuffer.ColumnsInUse = 640;
      refBuffer.RowsInUse = 100;
      refBuffer.RandomInt32Fill(int.MinValue, int.MaxValue - 1);
      DefectFileCreateTestEntries(refBuffer);
    }

    /// <summary>
    /// Writes only row 0, columns 0 to max-1 of res. Every column where (i + start) % mod == 0 gets
    /// (i + 1) * 32 and the others get 0. With start 0, max 12 and mod 3, columns 0, 3, 6 and 9 get
    /// 32, 128, 224 and 320.
    /// </summary>
    private void FillResult(int[,] res, int start, int max, int mod)
    {
      for (int i = 0; i < max; i++)
      {
        if ((i + start) % mod == 0)
        {
          res[0, i] = (i + 1) * 32;
        }
        else
        {
          res[0, i] = 0;
        }
      }
    }

    /// <summary>
    /// Writes three defect entries with the same two-blob data. The first two use reference key
    /// (10,10) and the third uses (20,20), giving reference 0, defects 1 and 2, reference 3 and
    /// defect 4: five entries, two of them references.
    /// </summary>
    public void DefectFileCreateTestEntries(ExclusiveNativeBuffer refBuffer)
    {
      int[,] laneResult = new int[8, 32];

      // In SetDefectData lane 0 is never examined, so with start 0 the defective lanes are 3, 6
      // and 9 (mask 584) when the lane limit exceeds 9.
      FillResult(laneResult, 0, 12, 3);

      int[] realLaneAreas = new int[32]
            {
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128,
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128, 
                128,
                128, 
                128, 
                128, 
                128, 
                128
            };

      uint[] aLaneAttributes = new uint[32]
            {
                1, 
                2, 
                3, 
                4, 
                5, 
                6, 
                7, 
                8, 
                9, 
                10, 
                11, 
                12, 
                13, 
                14, 
                15, 
                16, 
                17, 
                18, 
                19, 
                20, 
                21, 
                22, 
                23, 
                24, 
                25, 
                26, 
                27, 
                28, 
                29, 
                30, 
                31, 
                32
            };

      uint[] aLaneTotalBlobs = new uint[32]
            {
                1001, 
                1002, 
                1003, 
                1004, 
                1005, 
                1006, 
                1007, 
                1008, 
                1009, 
                10010, 
                10011, 
                10012, 
                10013, 
                10014, 
                10015, 
                10016, 
                10017, 
                10018, 
                10019,
                10020,
                10021,
                10022,
                10023,
                10024,
                10025,
                10026,
                10027,
                10028,
                10029,
                10030,
                10031,
                10032
            };

      uint[] aLaneStoredBlobs = new uint[32]
            {
                2001, 
                2002, 
                2003, 
                2004, 
                2005, 
                2006, 
                2007, 
                2008, 
                2009, 
                20010, 
                20011, 
                20012, 
                20013, 
                20014, 
                20015, 
                20016, 
                20017, 
                20018, 
                20019, 
                20020, 
                20021, 
                20022, 
                20023, 
                20024, 
                20025, 
                20026, 
                20027, 
                20028, 
                20029, 
                20030, 
                20031, 
                20032
            };
      nqDefectLaneFlags[] laneFlags = new nqDefectLaneFlags[32];
      nqDefectFile.EntryData.Blob tempBlob = new EntryData.Blob(null);
      tempBlob.Left = 10;
      tempBlob.Right = 20;
      tempBlob.Top = 30;
      tempBlob.Bottom = 40;
      tempBlob.NumberOfDefectPixels = 10000;
      tempBlob.NumberOfLivePixels = 10;
      tempBlob.NumberOfRleBlocks = 4;
      byte seedVisualData = 1;
      // Two blobs of 22 header bytes plus 4 * 4 + 3 * 10 = 46 visual bytes each: (22 + 46) * 2 =
      // 136 bytes.
      byte[] blobsData = new byte[(tempBlob.HeaderSize + tempBlob.VisualDataLength) * 2];
      for (byte b = 0; b < tempBlob.VisualDataLength; b++)
      {
        blobsData[tempBlob.HeaderSize + b] = (byte)(seedVisualData + b); // F(x) = x + seedVisualData
      }
      for (byte b = 0; b < tempBlob.VisualDataLength; b++)
      {
        // The second blob's visual data starts at 22 * 2 + 46 = 90, right after its own header at
        // offset 68.
        blobsData[tempBlob.HeaderSize * 2 + b + tempBlob.VisualDataLength] = (byte)(seedVisualData + b * 2); // F(x) = 2x + seedVisualData
      }
      // Pinned so the raw pointer given to WriteBlobHeader and WriteEntry stays valid until
      // gch.Free below.
      var gch = GCHandle.Alloc(blobsData, GCHandleType.Pinned);
      var ptr = gch.AddrOfPinnedObject();
      tempBlob.WriteBlobHeader(ptr);
      tempBlob.Left = 100;
      tempBlob.Right = 200;
      tempBlob.Top = 300;
      tempBlob.Bottom = 400;
      // The same counts with new coordinates are written as the second header at offset 22 + 46 =
      // 68.
      tempBlob.WriteBlobHeader(ptr + tempBlob.HeaderSize + tempBlob.VisualDataLength);
      ulong aCurrentProcessedLine = 0;
      ulong aCurrentRepeatNumber = 0;
      ulong aCustomRepeatAttributes = 0;
      nqDefectRepeatFlags aCurrentRepeatFlags = nqDefectRepeatFlags.rfNone;
      int aRegX = -1;
      int aRegY = 0;
      uint aTotalNumberOfBlobs = 3;
      uint aNumberOfStoredBlobs = 2;
      ulong aReferenceProcessedLine = 10;
      ulong aReferenceRepeatNumber = 10;

      {
        // FillResult with starts 0, 1 and 2 marks columns 3/6/9, 2/5/8/11 and 1/4/7/10 of row 0
        // for the three calls. aRegX and aRegY pass -1/0, -2/1 and -3/2.
        FillResult(laneResult, 0, 12, 3);
        aCurrentRepeatNumber = 2;
        WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane,
                   aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes,
                   laneResult, realLaneAreas,
                   aLaneTotalBlobs, aLaneStoredBlobs, laneFlags, aLaneAttributes,
                   aRegX--, aRegY++, regQualityReference, regQualityDefect,
                   aTotalNumberOfBlobs, aNumberOfStoredBlobs,
                   (uint)blobsData.Length, ptr,
                   aReferenceProcessedLine, aReferenceRepeatNumber, refBuffer, (uint)refBuffer.ColumnsInUse, null);

        FillResult(laneResult, 1, 12, 3);
        aCurrentRepeatNumber = 5;
        WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane,
                   aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes,
                   laneResult, realLaneAreas,
                   aLaneTotalBlobs, aLaneStoredBlobs, laneFlags, aLaneAttributes,
                   aRegX--, aRegY++, regQualityReference, regQualityDefect,
                   aTotalNumberOfBlobs, aNumberOfStoredBlobs,
                   (uint)blobsData.Length, ptr,
                   aReferenceProcessedLine, aReferenceRepeatNumber, refBuffer, (uint)refBuffer.ColumnsInUse, null);

        aReferenceProcessedLine = 20;
        aReferenceRepeatNumber = 20;

        FillResult(laneResult, 2, 12, 3);
        aCurrentRepeatNumber = 7;
        WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane,
                   aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes,
                   laneResult, realLaneAreas,
                   aLaneTotalBlobs, aLaneStoredBlobs, laneFlags, aLaneAttributes,
                   aRegX--, aRegY++, regQualityReference, regQualityDefect,
                   aTotalNumberOfBlobs, aNumberOfStoredBlobs,
                   (uint)blobsData.Length, ptr,
                   aReferenceProcessedLine, aReferenceRepeatNumber, refBuffer, (uint)refBuffer.ColumnsInUse, null);

      }
      // Unpinned only after all three writes, because each WriteEntry reads the blob bytes through
      // ptr.
      gch.Free();
    }

    #region CreateInspection Methods

    /// <summary>
    /// Serializes every blob of aBlobFilter into the working entry's blob buffer and writes three
    /// defect entries with it, in the same reference sequence as DefectFileCreateTestEntries. Given
    /// inspection results and lane areas replace the generated ones.
    /// </summary>
    public void DefectFileCreateTestInspectionEntries(ExclusiveNativeBuffer refBuffer,
                        ExclusiveNativeBuffer aLiveOriginal, ExclusiveNativeBuffer aFeatureMapByte, // test parameters
                        nqBlobFilter aBlobFilter,
                        int[,] aInspectionResult, int[] aLaneAreas)
    {
      int[,] laneResult = aInspectionResult == null ? new int[8, 32] : aInspectionResult;
      int[] realLaneAreas = aLaneAreas == null ? laneAreas : aLaneAreas;
      // blob data
      IntPtr blobsData = defectFileEntry.BlobsDataPtr;
      nqDefectBlobFlags defectFlags = (nqDefectBlobFlags.dbfHasPosition | nqDefectBlobFlags.dbfHasDefectPixels | nqDefectBlobFlags.dbfHasLivePixels);
      int blobCount = aBlobFilter.GetBlobCount();
      IntPtr blobsDataStream = blobsData;
      uint sizeOfBlobsData = 0;
      // Blob numbers run from 1 to the count. Each blob is appended right after the previous one,
      // and the sizes are summed into sizeOfBlobsData.
      for (int index = 1; index <= blobCount; index++)
      {
        int sizeOfBlob = aBlobFilter.WriteSingleDefectToMemoryStreamFromExclBuffer(blobsDataStream, aLiveOriginal, (ushort)defectFlags, index, int.MaxValue, aFeatureMapByte);
        blobsDataStream = blobsDataStream + sizeOfBlob;
        sizeOfBlobsData += (uint)sizeOfBlob;
      }
      ulong aCurrentProcessedLine = 0;
      ulong aCurrentRepeatNumber;
      ulong aCustomRepeatAttributes = 0;
      nqDefectRepeatFlags aCurrentRepeatFlags = nqDefectRepeatFlags.rfNone;
      int aRegX = -1;
      int aRegY = 0;
      uint aTotalNumberOfBlobs = (uint)blobCount;
      uint aNumberOfStoredBlobs = (uint)blobCount;
      ulong aReferenceProcessedLine = 10;
      ulong aReferenceRepeatNumber = 10;
      if (aInspectionResult == null)
      {
        FillResult(laneResult, 0, 12, 3);
      }
      aCurrentRepeatNumber = 2;
      WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane,
                 aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes,
                 laneResult, realLaneAreas,
                 laneTotalBlobs, laneStoredBlobs, laneFlags, laneAttributes,
                 aRegX--, aRegY++, regQualityReference, regQualityDefect,
                 aTotalNumberOfBlobs, aNumberOfStoredBlobs,
                 sizeOfBlobsData, blobsData,
                 aReferenceProcessedLine, aReferenceRepeatNumber, refBuffer, (uint)refBuffer.ColumnsInUse, null);

      if (aInspectionResult == null)
      {
        FillResult(laneResult, 1, 12, 3);
      }
      aCurrentRepeatNumber = 5;
      WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane,
                 aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes,
                 laneResult, realLaneAreas,
                 laneTotalBlobs, laneStoredBlobs, laneFlags, laneAttributes,
                 aRegX--, aRegY++, regQualityReference, regQualityDefect,
                 aTotalNumberOfBlobs, aNumberOfStoredBlobs,
                 sizeOfBlobsData, blobsData,
                 aReferenceProcessedLine, aReferenceRepeatNumber, refBuffer, (uint)refBuffer.ColumnsInUse, null);

        aReferenceProcessedLine = 20;
        aReferenceRepeatNumber = 20;

      if (aInspectionResult == null)
      {
        FillResult(laneResult, 2, 12, 3);
      }
      aCurrentRepeatNumber = 7;
      WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane,
                 aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes,
                 laneResult, realLaneAreas,
                 laneTotalBlobs, laneStoredBlobs, laneFlags, laneAttributes,
                 aRegX--, aRegY++, regQualityReference, regQualityDefect,
                 aTotalNumberOfBlobs, aNumberOfStoredBlobs,
                 sizeOfBlobsData, blobsData,
                 aReferenceProcessedLine, aReferenceRepeatNumber, refBuffer, (uint)refBuffer.ColumnsInUse, null);
    }

    /// <summary>
    /// Finds the first and last lane index whose span [Left, Left + Width) overlaps the blob's
    /// [left, right]. The loop stops at the first lane starting after right, so lanes are expected
    /// in ascending Left order. With lanes at 0, 100 and 200 of width 100, a blob from 150 to 210
    /// gives lanes 1 to 2.
    /// </summary>
    private void GetLaneRange(int left, int right, LaneSize[] lanes, out int laneMin, out int laneMax)
    {
      laneMin = int.MaxValue;
      laneMax = int.MinValue;
      for (int i = 0; i < lanes.Length; i++)
      {
        int laneL = (int)lanes[i].Left;
        int laneR = (int)lanes[i].Left + (int)lanes[i].Width;
        if (left < laneR)
        {
          if (right < laneL)
            break;
          // A lane counts when the blob's left edge lies inside it, its right edge lies inside it,
          // or the blob covers it completely.
          if ((left >= laneL && left < laneR) || (right > laneL && right <= laneR) || (left <= laneL && right >= laneR))
          {
            if (i < laneMin)
              laneMin = i;
            if (i > laneMax)
              laneMax = i;
          }
        }
      }
    }

    /// <summary>
    /// True only when every lane from laneMin to laneMax has WasteFlag set and TubeSizeChangedFlag
    /// clear. When no lane overlapped (laneMin &gt; laneMax), the loop runs zero times and the
    /// result is true.
    /// </summary>
    private bool InWasteMode(int laneMin, int laneMax, WasteOperationControl waste)
    {
      for (int i = laneMin; i <= laneMax; i++)
      {
        var lane = waste[i];
        if (!lane.HasFlag(WasteState.WasteFlag) || lane.HasFlag(WasteState.TubeSizeChangedFlag))
        {
          return false; //this means not in waste mode for all lanes min to max
        }
      }
      //we know that all are waste.
      return true;
    }

    /// <summary>
    /// A blob counts as waste only when waste processing is enabled and all lanes its horizontal
    /// bounds touch are in waste mode.
    /// </summary>
    private bool IsWaste(WasteOperationControl wasteStates, LaneSize[] laneConfig, bool wasteProcessingEnabled, nqBlobFilter blobFilter, int blobNumber)
    {
      if (!wasteProcessingEnabled)
      {
        return false;
      }
      int currentDefectLeft;
      int currentDefectTop;
      int currentDefectRight;
      int currentDefectBottom;
      blobFilter.GetBlobsBounds(blobNumber, out currentDefectLeft, out currentDefectTop, out currentDefectRight, out currentDefectBottom);

      int laneMin, laneMax;
      GetLaneRange(currentDefectLeft, currentDefectRight, laneConfig, out laneMin, out laneMax);
      return InWasteMode(laneMin, laneMax, wasteStates);
    }

    /// <summary>
    /// Serializes the blobs of all inspection filters into the working entry's blob buffer and
    /// writes one defect entry, with a reference entry first if the reference key changed. Blobs
    /// lying wholly in waste lanes are dropped and not counted. When nothing is left, no entry is
    /// written.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    public void DefectFileCreateInspectionEntry(
        ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber,// repeat info
        int aRegX, int aRegY, double aRegQualityReference, double aRegQualityDefect, // position data
        ExclusiveNativeBuffer aReferenceBuffer, ulong aReferenceProcessedLine, ulong aReferenceRepeatNumber,
        ExclusiveNativeSnapshootBuffer aLiveOriginal, ExclusiveNativeBuffer aFeatureMapByte, // test parameters
        nqBlobFilter[] aBlobFilters,
        int[,] aInspectionResult, int[] aLaneAreas, uint aTotalNumberOfUsedPixels, WasteOperationControl wasteStates, LaneSize[] laneConfig, bool wasteProcessingEnabled)
    {
      uint sizeOfBlobsData = 0;
      int blobCount = 0;
      // blob data
      IntPtr blobsDataBase = defectFileEntry.BlobsDataPtr;
      IntPtr blobsData = blobsDataBase;
      nqDefectBlobFlags blobFlagsBase = (nqDefectBlobFlags.dbfHasPosition | nqDefectBlobFlags.dbfHasDefectPixels | nqDefectBlobFlags.dbfHasLivePixels);
      uint numberOfWaste = 0;
      for (int i = 0; i < aBlobFilters.Length; i++)
      {
        // The filter at position i is treated as inspection mode (HRDefectInspectionMode)i, which
        // picks the defect kind flag added to the position, defect-pixel and live-pixel flags; any
        // mode other than the two named ones gets the transition flag.
        HRDefectInspectionMode filterMode = (HRDefectInspectionMode)i;
        uint inspectionModeValue;
        switch (filterMode)
        {
          // Produce Defects
          case HRDefectInspectionMode.DefectInspection:
            inspectionModeValue = (uint)blobFlagsBase | (uint)nqDefectBlobFlags.dbfIsProduceDefect;
            break;
          case HRDefectInspectionMode.DuctInspection:
            // Duct Defects
            inspectionModeValue = (uint)blobFlagsBase | (uint)nqDefectBlobFlags.dbfIsMetalDefect;
            break;
          default:
            // Transition Defects
            inspectionModeValue = (uint)blobFlagsBase | (uint)nqDefectBlobFlags.dbfIsTransitionDefect;
            break;
        }
        nqDefectBlobFlags defectFlags = (nqDefectBlobFlags)inspectionModeValue;

        nqBlobFilter blobFilter = aBlobFilters[i];
        if (blobFilter.HasDefects)
        { // write blobs

          int blobCountPerFilter = blobFilter.GetBlobCount();
          blobCount += blobCountPerFilter;
          for (int index = 1; index <= blobCountPerFilter; index++)
          {
            // Waste is only checked when a lane configuration is given.
            if (laneConfig != null && IsWaste(wasteStates, laneConfig, wasteProcessingEnabled, blobFilter, index))
            {
              numberOfWaste++;
              continue;
            }
            // Circular live buffers are read through the ring-buffer writer, which also takes the
            // registration offsets. Other buffers use the exclusive-buffer writer. Both use the
            // same 124800000-byte limit as the entry's blob buffer.
            int sizeOfBlob =
                ((ExclusiveNativeBuffer)aLiveOriginal).IsCircular && aLiveOriginal != null ?
                (blobFilter.WriteSingleDefectToMemoryStreamFromRingBuffer(blobsData, aLiveOriginal, aRegX, aRegY, (ushort)defectFlags, index, 124800000, aFeatureMapByte)) :
                (blobFilter.WriteSingleDefectToMemoryStreamFromExclBuffer(blobsData, aLiveOriginal, (ushort)defectFlags, index, 124800000, aFeatureMapByte));
            blobsData = blobsData + sizeOfBlob;
            sizeOfBlobsData += (uint)sizeOfBlob;
          }
        }
      }
      ulong aCustomRepeatAttributes = 0; // custom attributes
      nqDefectRepeatFlags aCurrentRepeatFlags = nqDefectRepeatFlags.rfNone;
      // Waste blobs are subtracted from the filter totals. For example, 5 blobs with 2 in waste
      // give 3 total and 3 stored.
      uint aTotalNumberOfBlobs = (uint)blobCount - numberOfWaste;
      uint aNumberOfStoredBlobs = (uint)blobCount - numberOfWaste;
      // A repeat whose blobs were all waste, or that had none, adds nothing to the file or index,
      // not even a new reference entry.
      if (aNumberOfStoredBlobs > 0)
      {
        WriteEntry(nqConst_MaxNoOfLanesForSIMDAlgorithms, nqConst_MaxImagesPerLane,
                   aCurrentProcessedLine, aCurrentRepeatNumber, aCurrentRepeatFlags, aCustomRepeatAttributes,
                   aInspectionResult, aLaneAreas,
                   laneTotalBlobs, laneStoredBlobs, laneFlags, laneAttributes,
                   aRegX, aRegY, aRegQualityReference, aRegQualityDefect,
                   aTotalNumberOfBlobs, aNumberOfStoredBlobs,
                   sizeOfBlobsData, blobsDataBase,
                   aReferenceProcessedLine, aReferenceRepeatNumber, aReferenceBuffer, aTotalNumberOfUsedPixels, wasteStates);
      }
    }
    #endregion

    #region Nested Types

    /// <summary>
    /// Entry cursor plus the available-entry counts. A writer's instance owns its counts
    /// (sharedObject is itself), while a shared reader's instance reads them from the writer's
    /// object and keeps only its own cursor.
    /// </summary>
    internal class EntriesData
    {
      private readonly uint maxNumberOfEntries;
      private readonly bool isShared;
      private readonly nqDefectFile.EntriesData sharedObject;
      internal uint defectFileLaneInfoSize;
      internal uint defectFileEntryInfoSize;
      internal uint _currentEntryIndex;
      private ulong _availableTotalNumberOfEntries;
      private ulong _availableNumberOfReferenceEntries;
      private ulong _availableNumberOfDefectEntries;

      // properties
      internal ulong MaxNumberOfEntriesAvailable { get { return isShared ? sharedObject._availableTotalNumberOfEntries : sharedObject.maxNumberOfEntries; } }
      /// <summary>
      /// Both plain and shared instances read through sharedObject, which points to themselves when
      /// not shared.
      /// </summary>
      internal ulong TotalNumberOfEntriesAvailable { get { return sharedObject._availableTotalNumberOfEntries; } }
      internal ulong NumberOfReferenceEntriesAvailable { get { return sharedObject._availableNumberOfReferenceEntries; } }
      internal ulong NumberOfDefectEntriesAvailable { get { return sharedObject._availableNumberOfDefectEntries; } }
      internal uint CurrentEntryIndex { get { return _currentEntryIndex; } }
      internal bool CurrentIndexAvailable
      {
        get
        {
          // True while the cursor is below the available total (on a shared instance, the writer's
          // current total).
          return _currentEntryIndex >= 0 && _currentEntryIndex < TotalNumberOfEntriesAvailable;
        }
      }


      // readshared constructor
      internal EntriesData(nqDefectFile.EntriesData aSharedObject)
      {
        // Copies the entry and lane info sizes so the reader's EntryData parses entries with the
        // writer's layout.
        sharedObject = aSharedObject;
        defectFileEntryInfoSize = aSharedObject.defectFileEntryInfoSize;
        defectFileLaneInfoSize = aSharedObject.defectFileLaneInfoSize;
        isShared = true;
      }

      // readwrie constructor
      internal EntriesData(uint aMaxNumberOfEntries) : this(aMaxNumberOfEntries, nqDefectFile.EntryData.defectFileCurrentVersionEntryInfoSize, nqDefectFile.EntryData.defectFileCurrentVersionLaneInfoSize) { }
      /// <summary>
      /// sharedObject pointing to this makes every count property read this instance's own fields.
      /// </summary>
      internal EntriesData(uint aMaxNumberOfEntries, uint aDefectFileEntryInfoSize, uint aDefectFileLaneInfoSize)
      {
        maxNumberOfEntries = aMaxNumberOfEntries;
        defectFileEntryInfoSize = aDefectFileEntryInfoSize;
        defectFileLaneInfoSize = aDefectFileLaneInfoSize;
        sharedObject = this;
      }

      /// <summary>
      /// Reads all entries from aHeaderSizeRead onward. For each one it advances the index by one
      /// record, checks that the entry starts at the recorded offset and matches it, counts it as
      /// reference or defect, and tracks the maxima of data size and of reference columns and rows.
      /// It uses a temporary EntryData, so the instance's own working entry is untouched.
      /// </summary>
      internal void ScanEntries(int hFile,
                              uint aHeaderSizeRead,
                              nqDefectIndexFile indexFile,
                              ulong totalNumberOfEntries,
                              uint entryInfoSize,
                              uint laneInfoSize,
                              out uint maxSizeOfStoredBlobsData,
                              out uint maxSizeOfStoredReferenceData,
                              out uint referenceEntryMaxColumnsInUse,
                              out uint referenceEntryMaxRowsInUse)
      {
        _availableTotalNumberOfEntries = 0;
        _availableNumberOfReferenceEntries = 0;
        _availableNumberOfDefectEntries = 0;
        referenceEntryMaxRowsInUse = maxSizeOfStoredBlobsData = maxSizeOfStoredReferenceData = referenceEntryMaxColumnsInUse = 0;
        using (nqDefectFile.EntryData nqDefectFileEntry = new nqDefectFile.EntryData(defectFileEntryInfoSize, defectFileLaneInfoSize))
        {
          ulong readSize = aHeaderSizeRead;
          MoveToFirst();
          for (ulong i = 0; i < totalNumberOfEntries; i++)
          {
            // The offset of the next entry is this offset plus the header bytes and the data
            // bytes. A reference at 104 with 256000 image bytes gives 104 + 94 + 256 + 256000 =
            // 256454.
            ulong entrySize = readSize + nqDefectFileEntry.FileReadHeaders(hFile) + nqDefectFileEntry.FileSkipBlobsDataStream(hFile);
            MoveNext();
            // The index is read strictly in step with the file, so record i must describe entry i.
            if (!indexFile.CurrentEntry.ReadNext())
              throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry for current defect entry with number {0} is not available.",
                  i));
            CheckEntryConsistency(indexFile.CurrentEntry, nqDefectFileEntry, i, readSize);
            _availableTotalNumberOfEntries++;
            if (nqDefectFileEntry.IsReference)
            {
              _availableNumberOfReferenceEntries++;
              if (maxSizeOfStoredReferenceData < nqDefectFileEntry.SizeOfStoredBlobsOrReferenceData)
              {
                maxSizeOfStoredReferenceData = nqDefectFileEntry.SizeOfStoredBlobsOrReferenceData;
              }
              if (referenceEntryMaxColumnsInUse < nqDefectFileEntry.ReferenceColumnsInUse)
              {
                referenceEntryMaxColumnsInUse = nqDefectFileEntry.ReferenceColumnsInUse;
              }
              if (referenceEntryMaxRowsInUse < nqDefectFileEntry.ReferenceRowsInUse)
              {
                referenceEntryMaxRowsInUse = nqDefectFileEntry.ReferenceRowsInUse;
              }
            }
            else
            {
              // defect entry
              _availableNumberOfDefectEntries++;
              if (maxSizeOfStoredBlobsData < nqDefectFileEntry.SizeOfStoredBlobsOrReferenceData)
              {
                maxSizeOfStoredBlobsData = nqDefectFileEntry.SizeOfStoredBlobsOrReferenceData;
              }
            }
            // Becomes the expected start of the next entry, and the next CheckEntryConsistency
            // call compares the index offset with it.
            readSize = entrySize;
          }
          MoveToFirst();
        }
      }

      /// <summary>
      /// Throws on the first field where the index record and the parsed entry differ: entry
      /// number, type, file offset, processed line, repeat number or defective-lane mask. Finally
      /// the entry's own number must equal idx, its position in the sequence.
      /// </summary>
      internal void CheckEntryConsistency(nqDefectIndexFile.EntryData indexFileEntry, nqDefectFile.EntryData CurrentEntry, ulong idx, ulong readSize)
      {
        if (indexFileEntry.CurrentEntryNumber != CurrentEntry.CurrentEntryNumber)
        {
          throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry has index {0} but defect entry has index {1} for entry with number {2}.",
              indexFileEntry.CurrentEntryNumber, CurrentEntry.CurrentEntryNumber, idx));
        }
        if (indexFileEntry.Type != CurrentEntry.Type)
        {
          throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry has type {0} but defect entry has type {1} for entry with number {2}.",
              indexFileEntry.Type, CurrentEntry.Type, idx));
        }
        if (indexFileEntry.DefectFilmPosition != readSize)
        {
          throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry references position {0} but defect entry has position {1} for entry with number {2}.",
              indexFileEntry.DefectFilmPosition, readSize, idx));
        }
        if (indexFileEntry.currentProcessedLine != CurrentEntry.currentProcessedLine)
        {
          throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry references processed line {0} but defect entry references processed line {1} for entry with number {2}.",
              indexFileEntry.currentProcessedLine, CurrentEntry.currentProcessedLine, idx));
        }
        if (indexFileEntry.currentRepeatNumber != CurrentEntry.currentRepeatNumber)
        {
          throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry references processed repeat {0} but defect entry references processed repeat {1} for entry with number {2}.",
              indexFileEntry.currentRepeatNumber, CurrentEntry.currentRepeatNumber, idx));
        }
        if (indexFileEntry.defectiveLanes != CurrentEntry.defectiveLanes)
        {
          throw new Exception(string.Format("Inconsistence detected during scan of defect file: index entry has defective lanes code {0} but defect has defective lanes code {1} for entry with number {2}.",
              indexFileEntry.defectiveLanes, CurrentEntry.defectiveLanes, idx));
        }
        if (CurrentEntry.CurrentEntryNumber != idx)
        {
          throw new Exception("Inconsistence detected during scan of defect file: entry number does not mach expected number.");
        }
      }

      // tools
      internal void MoveToFirst()
      {
        _currentEntryIndex = 0;
      }

      /// <summary>
      /// Throws instead of moving past the limit: capacity for a writer, the writer's available
      /// total for a shared reader.
      /// </summary>
      internal void MoveNext()
      {
        if (_currentEntryIndex >= MaxNumberOfEntriesAvailable)
          throw new Exception("Max number of entries for defect file reached.");
        _currentEntryIndex++;
      }

      /// <summary>
      /// Capacity check on the total. With capacity 3, the fourth increment throws.
      /// </summary>
      internal void IncrementAvailableTotalEntries()
      {
        if (_availableTotalNumberOfEntries >= maxNumberOfEntries)
          throw new Exception("Max number of entries for defect file reached.");
        _availableTotalNumberOfEntries++;
      }

      /// <summary>
      /// Reference and defect entries share one capacity, so the sum of both counts is checked.
      /// </summary>
      internal void IncrementAvailableReferenceEntries()
      {
        if (_availableNumberOfReferenceEntries + _availableNumberOfDefectEntries >= maxNumberOfEntries)
          throw new Exception("Max number of reference entries for defect file reached.");
        _availableNumberOfReferenceEntries++;
      }

      internal void IncrementAvailableDefectEntries()
      {
        if (_availableNumberOfReferenceEntries + _availableNumberOfDefectEntries >= maxNumberOfEntries)
          throw new Exception("Max number of reference defect for defect file reached.");
        _availableNumberOfDefectEntries++;
      }
    }

    /// <summary>
    /// One entry's working storage with pinned buffers for the main header with lane records, the
    /// reference header, the reference image and the blob data. It has serializers that fill these
    /// buffers from arguments and parsers that fill the fields from them. It also renders the
    /// stored reference and blobs into image buffers.
    /// </summary>
    public class EntryData : IDisposable
    {
      private bool disposed;
      /// <summary>
      /// Fixed size of the header that follows the main header of a reference entry. Only its first
      /// four bytes (totalNumberOfUsedPixels) are set.
      /// </summary>
      public readonly uint ReferenceEntryHeaderInfoSize = 256;
      public const int referenceIndexSelfDefinition = -2147483648;
      public const uint noDefectiveLanes = 0;
      /// <summary>
      /// Upper bound on a stored blob or reference data block, the same as the size of each of the
      /// two data buffers below.
      /// </summary>
      public const uint MaxSizeOfReferenceDataOrBlobsData = 124800000;
      private readonly IntPtr _entryReferenceDataPtr = IntPtr.Zero;
      private readonly byte[] _entryReferenceData;
      private readonly GCHandle _entryReferenceDataGch;
      private readonly IntPtr _entryBlobsDataPtr = IntPtr.Zero;
      private readonly byte[] _entryBlobsData;
      private readonly GCHandle _entryBlobsDataGch;
      private readonly IntPtr _entryMainHeaderDataPtr = IntPtr.Zero;
      private readonly byte[] _entryMainHeaderData;
      private readonly GCHandle _entryMainHeaderDataGch;
      private readonly IntPtr _entryReferenceHeaderDataPtr = IntPtr.Zero;
      private readonly byte[] _entryReferenceHeaderData;
      private readonly GCHandle _entryReferenceHeaderDataGch;
      /// <summary>
      /// Per-lane values indexed by real lane number (1 to 31). The Lane view reads them after
      /// SelectIndexedPosition picks a lane.
      /// </summary>
      private readonly uint[] laneErrorDensityPercentMillions = new uint[32];
      private readonly uint[] laneNumberOfDefectivePixels = new uint[32];
      private readonly int[] indexOfDefectiveLane = new int[32];
      private readonly nqDefectLaneFlags[] laneFlags = new nqDefectLaneFlags[32];
      private readonly uint[] laneAttributes = new uint[32];
      private readonly uint[] laneNumberOfDetectedBlobs = new uint[32];
      private readonly uint[] laneNumberOfStoredBlobs = new uint[32];

      // local info
      private ulong lastReferencePointer = ulong.MaxValue;
      /// <summary>
      /// Offset of the reference entry whose image is in the reference buffer, or ulong.MaxValue
      /// before any. FileReadAllAsReferenceEntry uses it to skip re-reading the same reference.
      /// </summary>
      private nqDefectFileEntryType currentEntryType;
      private nqDefectRepeatFlags currentRepeatFlags;
      private int regX;
      private int regY;
      private double regQuality;
      public readonly nqDefectFile.EntryData.Lane CurrentLane;
      public readonly nqDefectFile.EntryData.Blob CurrentBlob;
      // for lane iteration
      private uint totalNumberOfBlobs;
      /// <summary>
      /// sizeOfStoredBlobsData holds the byte size of the blob data for a defect entry and of the
      /// reference image for a reference entry.
      /// </summary>
      private uint numberOfStoredBlobs;
      private uint sizeOfStoredBlobsData;
      private uint referenceEntryNumber;
      private uint numberOfDefectiveLanes;
      /// <summary>
      /// Internal so that CheckEntryConsistency can compare them with the index record.
      /// </summary>
      internal ulong currentEntryNumber;
      internal ulong currentProcessedLine;
      internal ulong currentRepeatNumber;
      internal ulong customRepeatAttributes;
      internal ulong currentEntrySize;
      internal uint defectiveLanes;
      internal uint referenceColumnsInUse;
      internal uint referenceRowsInUse;
      internal uint referenceWidth;
      internal uint referenceHeight;
      internal uint totalNumberOfUsedPixels;

      /// <summary>
      /// On-disk layout of the current version. Lane records are 6 uint32 = 24 bytes. The main
      /// entry data is 86 bytes, and one reserved 8-byte word makes 94.
      /// </summary>
      internal const uint defectFileCurrentVersionLaneInfoSize = 24;
      internal const uint defectFileCurrentVersionEntryDataSize = 86;
      internal const uint defectFileCurrentVersionEntryReservedLong = 1;
      internal const uint defectFileCurrentVersionEntryInfoSize = 94;
      public readonly uint LaneInfoSize; //  = 24;
      public readonly uint EntryInfoSize; // nqDefectFile.defectFileEntryDataSize + nqDefectFile.defectFileEntryReservedQWords + 84 * nqConst_MaxNoOfLanes; //  = 86 + 1 + 84 * 32; Size of main entry data
      public void Dispose()
      {
        this.Dispose(true);
        GC.SuppressFinalize(this);
      }

      /// <summary>
      /// All four pinned buffers are unpinned on both the Dispose and the finalizer path. Until
      /// then, about 250 MB of managed arrays stay pinned per instance.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
        if (!disposed)
        {
          _entryMainHeaderDataGch.Free();
          _entryBlobsDataGch.Free();
          _entryReferenceDataGch.Free();
          _entryReferenceHeaderDataGch.Free();
          disposed = true;
        }
      }

      ~EntryData()
      {
        // Do not re-create Dispose clean-up code here.
        // Calling Dispose(false) is optimal in terms of
        // readability and maintainability.
        Dispose(false);
      }

      /// <summary>
      /// Allocates and pins the buffers once. Pinning keeps the raw pointers valid for the unsafe
      /// serializers and for Kernel32 reads and writes straight into them.
      /// </summary>
      public EntryData(uint aDefectFileEntryInfoSize, uint aDefectFileLaneInfoSize)
      {
        CurrentLane = new Lane(this);
        CurrentBlob = new Blob(this);
        EntryInfoSize = aDefectFileEntryInfoSize;
        LaneInfoSize = aDefectFileLaneInfoSize;
        // Room for the 94-byte main header plus records for all 32 lanes: 94 + 32 * 24 = 862 bytes
        // with current sizes.
        _entryMainHeaderData = new byte[EntryInfoSize + 32 * LaneInfoSize];
        _entryMainHeaderDataGch = GCHandle.Alloc(_entryMainHeaderData, GCHandleType.Pinned);
        _entryMainHeaderDataPtr = _entryMainHeaderDataGch.AddrOfPinnedObject();

        // Two fixed 124800000-byte buffers, one for blob data and one for the reference image.
        // FileReadBlobsDataStream and FileReadReferenceDataStream refuse larger stored sizes.
        _entryBlobsData = new byte[124800000];
        _entryBlobsDataGch = GCHandle.Alloc(_entryBlobsData, GCHandleType.Pinned);
        _entryBlobsDataPtr = _entryBlobsDataGch.AddrOfPinnedObject();

        _entryReferenceData = new byte[124800000];
        _entryReferenceDataGch = GCHandle.Alloc(_entryReferenceData, GCHandleType.Pinned);
        _entryReferenceDataPtr = _entryReferenceDataGch.AddrOfPinnedObject();

        _entryReferenceHeaderData = new byte[ReferenceEntryHeaderInfoSize];
        _entryReferenceHeaderDataGch = GCHandle.Alloc(_entryReferenceHeaderData, GCHandleType.Pinned);
        _entryReferenceHeaderDataPtr = _entryReferenceHeaderDataGch.AddrOfPinnedObject();
      }

      // properties
      public ulong CurrentEntryNumber { get { return currentEntryNumber; } }
      public ulong CurrentProcessedLine { get { return currentProcessedLine; } }
      public ulong CurrentRepeatNumber { get { return currentRepeatNumber; } }
      public ulong CustomRepeatAttributes { get { return customRepeatAttributes; } }
      public ulong CurrentEntrySize { get { return currentEntrySize; } }

      /// <summary>
      /// A reference entry names itself as its reference and has no defective lanes.
      /// SetReferenceData produces both conditions, while a defect entry names an earlier
      /// reference.
      /// </summary>
      public bool IsReference
      {
        get
        {
          return referenceEntryNumber == currentEntryNumber && defectiveLanes == noDefectiveLanes;
        }
      }

      public nqDefectFileEntryType Type { get { return currentEntryType; } }

      public uint SizeOfStoredBlobsOrReferenceData { get { return sizeOfStoredBlobsData; } }

      public uint TotalNumberOfBlobs { get { return totalNumberOfBlobs; } }
      public uint NumberOfStoredBlobs { get { return numberOfStoredBlobs; } }

      public uint ReferenceColumnsInUse { get { return referenceColumnsInUse; } }
      public uint ReferenceRowsInUse { get { return referenceRowsInUse; } }
      public uint ReferenceWidth { get { return referenceWidth; } }
      public uint ReferenceHeight { get { return referenceHeight; } }

      public uint TotalNumberOfUsedPixels { get { return totalNumberOfUsedPixels; } }

      // position correction
      public int RegX { get { return regX; } }
      public int RegY { get { return regY; } }
      public double RegQuality { get { return regQuality; } }
      public void ResetRegistration()
      {
        regX = regY = 0;
      }

      // lane iteration
      public uint DefectiveLanes { get { return defectiveLanes; } }
      public uint NumberOfDefectiveLanes { get { return numberOfDefectiveLanes; } }

      public IntPtr ReferenceHeaderPtr { get { return _entryReferenceHeaderDataPtr; } }
      public IntPtr MainHeaderPtr { get { return _entryMainHeaderDataPtr; } }
      /// <summary>
      /// The lane records sit directly after the main header in the same buffer, so one write or
      /// read covers both.
      /// </summary>
      public IntPtr LanesHeaderPtr { get { return _entryMainHeaderDataPtr + (int)EntryInfoSize; } }
      public IntPtr ReferenceDataPtr { get { return _entryReferenceDataPtr; } }
      public IntPtr BlobsDataPtr { get { return _entryBlobsDataPtr; } }
      public uint LanesHeaderSize { get { return LaneInfoSize * numberOfDefectiveLanes; } }
      /// <summary>
      /// For example, a defect entry with 2 defective lanes has 94 + 2 * 24 = 142 header bytes.
      /// </summary>
      public ulong TotalMainHeaderSize { get { return EntryInfoSize + LaneInfoSize * numberOfDefectiveLanes; } }
      /// <summary>
      /// Fills the fields and the 94-byte main header of a reference entry. It names itself as its
      /// reference, has no defective lanes and counts one blob. Its column, row, width and height
      /// are packed into the regX and regY slots.
      /// </summary>
      internal void SetReferenceData(uint aCurrentEntryIndex, nqDefectFileEntryType aCurrentEntryType,
                                       ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, nqDefectRepeatFlags aCurrentRepeatFlags, ulong aCustomRepeatAttributes,
                                       uint aColumnsInUse, uint aRowsInUse,
                                       double aRegQuality,
                                       uint aSizeOfStoredBlobsData, uint aWidth, uint aHeight)
      {

        uint aDefectiveLanes = noDefectiveLanes;

        // entry properties
        numberOfDefectiveLanes = 0;
        currentEntryNumber = aCurrentEntryIndex;
        currentEntryType = aCurrentEntryType;
        currentProcessedLine = aCurrentProcessedLine;
        currentRepeatNumber = aCurrentRepeatNumber;
        customRepeatAttributes = aCustomRepeatAttributes;
        defectiveLanes = aDefectiveLanes;
        currentRepeatFlags = aCurrentRepeatFlags;
        referenceEntryNumber = aCurrentEntryIndex;
        totalNumberOfBlobs = 1;
        numberOfStoredBlobs = 1;
        sizeOfStoredBlobsData = aSizeOfStoredBlobsData;
        // Columns in use go into the upper 16 bits and the width into the lower 16. For example,
        // 640 columns and width 1024 give (640 << 16) | 1024 = 41944064. ParseMainHeader splits
        // them back apart.
        regX = (int)((aColumnsInUse << 16) | (aWidth & 0x0000FFFF));
        regY = (int)((aRowsInUse << 16) | (aHeight & 0x0000FFFF));
        regQuality = aRegQuality;
        // For a reference, the size counts the main header and image only. The 256-byte reference
        // header is written and read separately, and CheckBlobSize relies on this definition.
        currentEntrySize = EntryInfoSize + LaneInfoSize * numberOfDefectiveLanes + aSizeOfStoredBlobsData;
        // write unsafe
        unsafe
        {
          // prepare unsafe pointers
          UInt64* pDefectFileEntryDataPtr = (UInt64*)(void*)_entryMainHeaderDataPtr;
          *pDefectFileEntryDataPtr++ = currentEntryNumber;
          UInt16* pDefectFileTypePtr = (UInt16*)pDefectFileEntryDataPtr;
          *pDefectFileTypePtr++ = (UInt16)aCurrentEntryType;
          pDefectFileEntryDataPtr = (UInt64*)pDefectFileTypePtr;
          *pDefectFileEntryDataPtr++ = currentEntrySize;
          *pDefectFileEntryDataPtr++ = currentProcessedLine;
          *pDefectFileEntryDataPtr++ = currentRepeatNumber;
          *pDefectFileEntryDataPtr++ = (UInt64)currentRepeatFlags;
          *pDefectFileEntryDataPtr++ = customRepeatAttributes;
          // The reference entry number goes into the upper 32 bits and the defective-lane mask
          // into the lower 32. ParseMainHeader splits them again.
          UInt64 defectFileReferenceIndexDefectiveLanes = ((UInt64)referenceEntryNumber << 32 | defectiveLanes);
          *pDefectFileEntryDataPtr++ = defectFileReferenceIndexDefectiveLanes;
          int* pDefectFileEntryIntDataPtr = (int*)pDefectFileEntryDataPtr;
          *pDefectFileEntryIntDataPtr++ = regX;
          *pDefectFileEntryIntDataPtr++ = regY;
          *pDefectFileEntryIntDataPtr++ = (int)totalNumberOfBlobs;
          *pDefectFileEntryIntDataPtr++ = (int)numberOfStoredBlobs;
          *pDefectFileEntryIntDataPtr++ = (int)sizeOfStoredBlobsData;
          Double* pDefectFileEntryDoubleDataPtr = (Double*)pDefectFileEntryIntDataPtr;
          *pDefectFileEntryDoubleDataPtr++ = regQuality;
          pDefectFileEntryDataPtr = (UInt64*)pDefectFileEntryDoubleDataPtr;
          // Zeroes the reserved 8-byte word so each written header ends with it cleared.
          for (long i = 0; i < nqDefectFile.EntryData.defectFileCurrentVersionEntryReservedLong; i++)
          {
            *pDefectFileEntryDataPtr++ = 0;
          }
        }
      }

      /// <summary>
      /// Only the first uint32 of the 256-byte reference header is set. The rest keeps whatever the
      /// pinned buffer holds.
      /// </summary>
      internal void SetReferenceHeader(uint aTotalNumberOfUsedPixels)
      {
        totalNumberOfUsedPixels = aTotalNumberOfUsedPixels;

        // write unsafe
        unsafe
        {
          // prepare unsafe pointers
          UInt32* pDefectFileEntryReferenceContentDataPtr = (UInt32*)(void*)_entryReferenceHeaderDataPtr;
          *pDefectFileEntryReferenceContentDataPtr++ = totalNumberOfUsedPixels;
        }
      }

      /// <summary>
      /// Builds a defect entry. It sums each lane's pixel-defect counts over its images, marks
      /// lanes with a positive sum in a bit mask, computes their error density, writes the 94-byte
      /// main header and appends one 24-byte record per defective lane in ascending lane order.
      /// </summary>
      public void SetDefectData(int nqConst_MaxNoOfLanesForSIMDAlgorithms, int nqConst_MaxImagesPerLane, uint aCurrentEntryIndex, nqDefectFileEntryType aCurrentEntryType,
                                       ulong aCurrentProcessedLine, ulong aCurrentRepeatNumber, nqDefectRepeatFlags aCurrentRepeatFlags, ulong aCustomRepeatAttributes,
                                   int[,] aLanePixelDefects, int[] aLaneArea, uint[] aLaneTotalBlobs, uint[] aLaneStoredBlobs, nqDefectLaneFlags[] aLaneFlags, uint[] aLaneAttributes,
                                       uint aReferenceEntryNumber,
                                       int aRegX, int aRegY, double aRegQuality,
                                       uint aTotalNumberOfBlobs, uint aNumberOfStoredBlobs, uint aSizeOfStoredBlobsData,
                                   WasteOperationControl wasteStates)
      {
        int[,] laneResult = aLanePixelDefects;
        uint aDefectiveLanes = noDefectiveLanes;
        uint aMask = 1;
        // entry properties
        numberOfDefectiveLanes = 0;
        // Lane n is bit n of the mask. The mask is shifted before each test, so lane 1 is 2 and
        // lane 0 is never examined. Lanes 3 and 5 give mask 40.
        for (int lane = 1; lane < nqConst_MaxNoOfLanesForSIMDAlgorithms; lane++)
        {
          aMask = aMask << 1;
          // With waste states given, lane n reads wasteStates[n - 1], and the loop ends once that
          // index passes the last state.
          if (wasteStates != null && lane - 1 >= wasteStates.Count)
          {
            break;
          }
          // Lanes in waste mode are skipped entirely, so they are neither counted as defective nor
          // given a record.
          if (wasteStates == null || wasteStates[lane - 1] != WasteState.InWasteMode)
          {
            laneNumberOfDefectivePixels[lane] = 0;
            laneErrorDensityPercentMillions[lane] = 0;
            for (int image = 0; image < nqConst_MaxImagesPerLane; image++)
            {
              // Only positive values add to the sum, so negative results in the table do not lower
              // it.
              int currentLaneResult = laneResult[image, lane];
              if (currentLaneResult > 0)
              {
                laneNumberOfDefectivePixels[lane] += (uint)currentLaneResult;
              }
            }
            if (laneNumberOfDefectivePixels[lane] > 0)
            {
              aDefectiveLanes = aDefectiveLanes | aMask;
              indexOfDefectiveLane[numberOfDefectiveLanes] = lane;
              // Defect pixels * 10000 / lane area * 10000, truncated to uint. For example, 32
              // pixels in an area of 128 give 25000000.
              double errorDensity = (double)laneNumberOfDefectivePixels[lane] * (double)10000 / (double)aLaneArea[lane] * (double)10000;
              laneErrorDensityPercentMillions[lane] = (uint)errorDensity;
              numberOfDefectiveLanes++;
            }
          }
        }
        currentEntryNumber = aCurrentEntryIndex;
        currentEntryType = aCurrentEntryType;
        currentProcessedLine = aCurrentProcessedLine;
        currentRepeatNumber = aCurrentRepeatNumber;
        customRepeatAttributes = aCustomRepeatAttributes;
        defectiveLanes = aDefectiveLanes;
        currentRepeatFlags = aCurrentRepeatFlags;
        referenceEntryNumber = aReferenceEntryNumber;
        totalNumberOfBlobs = aTotalNumberOfBlobs;
        numberOfStoredBlobs = aNumberOfStoredBlobs;
        sizeOfStoredBlobsData = aSizeOfStoredBlobsData;
        regX = aRegX;
        regY = aRegY;
        regQuality = aRegQuality;
        // The size covers the main header, one lane record per defective lane and the blob bytes.
        // The reader's CheckBlobSize recomputes the blob size from it.
        currentEntrySize = EntryInfoSize + LaneInfoSize * numberOfDefectiveLanes + aSizeOfStoredBlobsData;
        // write unsafe
        unsafe
        {
          // prepare unsafe pointers
          UInt64* pDefectFileEntryDataPtr = (UInt64*)(void*)_entryMainHeaderDataPtr;
          *pDefectFileEntryDataPtr++ = currentEntryNumber;
          UInt16* pDefectFileTypePtr = (UInt16*)pDefectFileEntryDataPtr;
          *pDefectFileTypePtr++ = (UInt16)aCurrentEntryType;
          pDefectFileEntryDataPtr = (UInt64*)pDefectFileTypePtr;
          *pDefectFileEntryDataPtr++ = currentEntrySize;
          *pDefectFileEntryDataPtr++ = currentProcessedLine;
          *pDefectFileEntryDataPtr++ = currentRepeatNumber;
          *pDefectFileEntryDataPtr++ = (UInt64)currentRepeatFlags;
          *pDefectFileEntryDataPtr++ = customRepeatAttributes;
          UInt64 defectFileReferenceIndexDefectiveLanes = ((UInt64)referenceEntryNumber << 32 | defectiveLanes);
          *pDefectFileEntryDataPtr++ = defectFileReferenceIndexDefectiveLanes;
          int* pDefectFileEntryIntDataPtr = (int*)pDefectFileEntryDataPtr;
          *pDefectFileEntryIntDataPtr++ = regX;
          *pDefectFileEntryIntDataPtr++ = regY;
          *pDefectFileEntryIntDataPtr++ = (int)totalNumberOfBlobs;
          *pDefectFileEntryIntDataPtr++ = (int)numberOfStoredBlobs;
          *pDefectFileEntryIntDataPtr++ = (int)sizeOfStoredBlobsData;
          Double* pDefectFileEntryDoubleDataPtr = (Double*)pDefectFileEntryIntDataPtr;
          *pDefectFileEntryDoubleDataPtr++ = regQuality;
          pDefectFileEntryDataPtr = (UInt64*)pDefectFileEntryDoubleDataPtr;
          for (long i = 0; i < nqDefectFile.EntryData.defectFileCurrentVersionEntryReservedLong; i++)
          {
            *pDefectFileEntryDataPtr++ = 0;
          }

          // Each record holds flags, defect pixels, error density, total blobs, stored blobs and
          // attributes, six uint32 values for the lane named by indexOfDefectiveLane.
          UInt32* pDefectFileLanePtr = (UInt32*)pDefectFileEntryDataPtr;
          for (int i = 0; i < numberOfDefectiveLanes; i++)
          {
            int index = indexOfDefectiveLane[i];
            *pDefectFileLanePtr++ = (UInt32)aLaneFlags[index];
            *pDefectFileLanePtr++ = laneNumberOfDefectivePixels[index];
            *pDefectFileLanePtr++ = laneErrorDensityPercentMillions[index];
            *pDefectFileLanePtr++ = aLaneTotalBlobs[index];
            *pDefectFileLanePtr++ = aLaneStoredBlobs[index];
            *pDefectFileLanePtr++ = aLaneAttributes[index];
          }
        }
      }

      /// <summary>
      /// Parses blob aIndex (counting from 0) of the blob buffer into CurrentBlob and returns the
      /// start of its visual data.
      /// </summary>
      public IntPtr GotoAndReadBlobHeader(uint aIndex)
      {
        return CurrentBlob.SeekAndParseHeader(aIndex);
      }

      /// <summary>
      /// Defect entry write: the main header with lane records, then the blob bytes. It returns the
      /// total written.
      /// </summary>
      internal uint FileWrite(int hFile, IntPtr aMemoryData, uint aMemoryDataSize)
      {
        uint writtenSize = FileWriteEntryMainHeader(hFile);
        uint memorySize = FileWriteEntryMemory(hFile, aMemoryData, aMemoryDataSize);
        return writtenSize + memorySize;
      }

      /// <summary>
      /// Reference entry write: the main header, the 256-byte reference header and the image rows,
      /// in the order FileReadHeaders and FileReadReferenceDataStream expect.
      /// </summary>
      internal uint FileWrite(int hFile, IntPtr aMemoryData, uint aMemoryDataSize, uint aNumberOfColumns, uint aNumberOfRows, int aStride, uint aBytesPerPixel)
      {
        uint writtenSize = FileWriteEntryMainHeader(hFile);
        uint headerSize = FileWriteEntryReferenceHeader(hFile);
        uint memorySize = FileWriteEntryImage(hFile, aMemoryData, aMemoryDataSize, aNumberOfColumns, aNumberOfRows, aStride, aBytesPerPixel);
        return writtenSize + headerSize + memorySize;
      }

      /// <summary>
      /// Writes TotalMainHeaderSize bytes from the start of the main buffer, which covers the lane
      /// records too. A short write throws.
      /// </summary>
      private uint FileWriteEntryMainHeader(int hFile)
      {
        uint numBytesWritten;
        bool isDataSuccessfullyWritten =
          Kernel32.WriteFile(hFile,
              _entryMainHeaderDataPtr,
              (uint)TotalMainHeaderSize,
              out numBytesWritten,
              IntPtr.Zero);
        if (!isDataSuccessfullyWritten || numBytesWritten != TotalMainHeaderSize)
          throw new Exception("Write defect file entry header failed: not all data are successfully written during write of entry header!");
        return numBytesWritten;
      }

      private uint FileWriteEntryReferenceHeader(int hFile)
      {
        uint numBytesWritten;
        bool isDataSuccessfullyWritten =
          Kernel32.WriteFile(hFile,
              _entryReferenceHeaderDataPtr,
              ReferenceEntryHeaderInfoSize,
              out numBytesWritten,
              IntPtr.Zero);
        if (!isDataSuccessfullyWritten || numBytesWritten != ReferenceEntryHeaderInfoSize)
          throw new Exception("Write defect file entry header failed: not all data are successfully written during write of entry header!");
        return numBytesWritten;
      }

      /// <summary>
      /// A zero size writes nothing and returns 0.
      /// </summary>
      private uint FileWriteEntryMemory(int hFile, IntPtr aMemoryData, uint aMemoryDataSize)
      {
        uint numBytesWritten = 0;
        if (aMemoryDataSize > 0)
        {
          bool isDataSuccessfullyWritten =
            Kernel32.WriteFile(hFile,
                aMemoryData,
                aMemoryDataSize,
                out numBytesWritten,
                IntPtr.Zero);
          if (!isDataSuccessfullyWritten || numBytesWritten != aMemoryDataSize)
            throw new Exception("Write defect file entry memory failed: not all data are successfully written during write of entry header!");
        }
        return numBytesWritten;
      }

      /// <summary>
      /// Writes each row's used bytes and advances the source by the stride, so the file holds
      /// packed rows without padding. With stride 4096 and 640 columns at 4 bytes per pixel, 2560
      /// bytes are written per row and 1536 skipped.
      /// </summary>
      private uint FileWriteEntryImage(int hFile, IntPtr aMemoryData, uint aMemoryDataSize, uint aNumberOfColumns, uint aNumberOfRows, int aStride, uint aBytesPerPixel)
      {
        uint numberOfColumnsToCopy = aNumberOfColumns * aBytesPerPixel;
        // aMemoryDataSize must equal columns x bytes per pixel x rows, as WriteEntry computes it.
        if (numberOfColumnsToCopy * aNumberOfRows != aMemoryDataSize)
          throw new Exception("Write defect file entry image failed: wrong memory data size supposed!");
        uint numBytesWrittenSum = 0;
        if (aMemoryDataSize > 0)
        {
          IntPtr imagePtr = aMemoryData;
          for (int ii = 0; ii < aNumberOfRows; ii++)
          {
            uint numBytesWritten = 0;
            bool isDataSuccessfullyWritten =
              Kernel32.WriteFile(hFile,
                  imagePtr,
                  numberOfColumnsToCopy,
                  out numBytesWritten,
                  IntPtr.Zero);
            if (!isDataSuccessfullyWritten || numBytesWritten != numberOfColumnsToCopy)
              throw new Exception("Write defect file entry image failed: not all data are successfully written during write of entry header!");
            numBytesWrittenSum += numBytesWritten;
            imagePtr += aStride;
          }
        }
        if (numBytesWrittenSum != aMemoryDataSize)
          throw new Exception("Write defect file entry image failed: wrong memory data size written to file!");
        return numBytesWrittenSum;
      }

      /// <summary>
      /// Reads the headers, then either skips the data (IntPtr.Zero) or reads it as blob data into
      /// aBlobData.
      /// </summary>
      internal uint FileReadAll(int hFile, IntPtr aBlobData)
      {
        return FileReadHeaders(hFile) + (aBlobData == IntPtr.Zero ? FileSkipBlobsDataStream(hFile) : FileReadBlobsDataStream(hFile, aBlobData));
      }

      /// <summary>
      /// Seeks to the reference entry and reads its headers and image into ReferenceDataPtr, unless
      /// that offset was the last one read and no re-read is requested. It returns 0 when it skips.
      /// </summary>
      internal uint FileReadAllAsReferenceEntry(int hFile, ulong aFilePosition, bool suppressLastUsedReferenceCheck = false)
      {
        if (lastReferencePointer != aFilePosition || suppressLastUsedReferenceCheck)
        {
          ulong newFilePointer;
          if (!Kernel32.SetFilePointerEx(hFile, aFilePosition, out newFilePointer, Kernel32.MoveMethod.FileBegin) || newFilePointer != aFilePosition)
          {
            throw new Exception(string.Format("Inconsistence detected during read of reference entry: file position {0} is not available.",
                aFilePosition));
          }
          uint readSize = FileReadHeaders(hFile) + FileReadReferenceDataStream(hFile, ReferenceDataPtr);
          lastReferencePointer = aFilePosition;
          return readSize;
        }
        return 0;
      }

      /// <summary>
      /// Seeks to a defect entry and reads its headers and blob data into this entry's own blob
      /// buffer.
      /// </summary>
      internal uint FileReadAllAsDefectEntry(int hFile, ulong aFilePosition)
      {
        ulong newFilePointer;
        if (!Kernel32.SetFilePointerEx(hFile, aFilePosition, out newFilePointer, Kernel32.MoveMethod.FileBegin) || newFilePointer != aFilePosition)
        {
          throw new Exception(string.Format("Inconsistence detected during read of defect entry: file position {0} is not available.",
              aFilePosition));
        }
        return FileReadHeaders(hFile) + FileReadBlobsDataStream(hFile, BlobsDataPtr);
      }

      /// <summary>
      /// Reads sizeOfStoredBlobsData bytes right after the headers. The size comes from the parsed
      /// main header, so FileReadHeaders must run first.
      /// </summary>
      internal uint FileReadBlobsDataStream(int hFile, IntPtr aBlobData)
      {
        if (aBlobData == IntPtr.Zero || IsReference)
          throw new Exception("FileReadBlobsDataStream failed: aBlobData must be a valid memory reference and aEntry must be not a reference image entry.");
        if (sizeOfStoredBlobsData > MaxSizeOfReferenceDataOrBlobsData)
          throw new Exception("FileReadBlobsDataStream failed: size of stored blob data exceeds the maximum size!");
        uint numBytesRead;
        bool isDataSuccessfullyRead = Kernel32.ReadFile(hFile,
            aBlobData,
            sizeOfStoredBlobsData,
            out numBytesRead,
            IntPtr.Zero);
        if (!isDataSuccessfullyRead || numBytesRead != sizeOfStoredBlobsData)
          throw new Exception("FileReadBlobsDataStream failed read blob data: not all data are successfully read!");
        return numBytesRead;
      }

      /// <summary>
      /// Same as the blob read, but for reference entries and the image buffer.
      /// </summary>
      internal uint FileReadReferenceDataStream(int hFile, IntPtr aReferenceData)
      {
        if (aReferenceData == IntPtr.Zero || !IsReference)
          throw new Exception("FileReadReferenceDataStream failed: aReferenceData must be a valid memory reference and aEntry must be a reference image entry.");
        if (sizeOfStoredBlobsData > MaxSizeOfReferenceDataOrBlobsData)
          throw new Exception("FileReadReferenceDataStream failed: size of stored reference data exceeds the maximum size!");
        uint numBytesRead;
        bool isDataSuccessfullyRead = Kernel32.ReadFile(hFile,
            aReferenceData,
            sizeOfStoredBlobsData,
            out numBytesRead,
            IntPtr.Zero);
        if (!isDataSuccessfullyRead || numBytesRead != sizeOfStoredBlobsData)
          throw new Exception("FileReadReferenceDataStream failed read reference data: not all data are successfully read!");
        return numBytesRead;
      }

      /// <summary>
      /// Moves the file pointer forward by the data size so the next header can be read. It returns
      /// the size skipped.
      /// </summary>
      internal uint FileSkipBlobsDataStream(int hFile)
      {
        long newFilePointer;
        bool isDataSuccessfullyRead = Kernel32.SetFilePointerEx(hFile,
            sizeOfStoredBlobsData,
            out newFilePointer,
            Kernel32.MoveMethod.FileCurrent);
        if (!isDataSuccessfullyRead)
          throw new Exception("ReadNext failed read blob data: not all data are successfully read!");
        return sizeOfStoredBlobsData; // skip
      }

      /// <summary>
      /// Reads in file order: the fixed main header, then the reference header for reference
      /// entries, then the lane records. Their count is only known once ParseMainHeader has decoded
      /// the lane mask. The return value is the bytes consumed, for example 94 + 2 * 24 = 142 for a
      /// defect entry with 2 defective lanes.
      /// </summary>
      internal uint FileReadHeaders(int hFile)
      {
        IntPtr entryData = this.MainHeaderPtr;
        uint numBytesRead;
        bool isDataSuccessfullyRead = Kernel32.ReadFile(hFile,
            entryData,
            EntryInfoSize,
            out numBytesRead,
            IntPtr.Zero);
        if (!isDataSuccessfullyRead || numBytesRead != EntryInfoSize)
          throw new Exception("ReadNext failed on read entry info header: not all data are successfully read!");
        ParseMainHeader();
        uint numBytesReadReferenceHeader = 0;
        if (IsReference)
        {
          IntPtr referenceHeaderData = this.ReferenceHeaderPtr;
          isDataSuccessfullyRead = Kernel32.ReadFile(hFile,
                                        referenceHeaderData,
                                        ReferenceEntryHeaderInfoSize,
                                        out numBytesReadReferenceHeader,
                                        IntPtr.Zero);
          if (!isDataSuccessfullyRead || numBytesReadReferenceHeader != ReferenceEntryHeaderInfoSize)
            throw new Exception("ReadNext failed on read reference header: not all data are successfully read!");
          ParseReferenceHeader();
        }
        uint laneHeaderSize;
        isDataSuccessfullyRead = Kernel32.ReadFile(hFile,
                                      LanesHeaderPtr,
                                      LanesHeaderSize,
                                      out laneHeaderSize,
                                      IntPtr.Zero);
        if (!isDataSuccessfullyRead || laneHeaderSize != LanesHeaderSize)
          throw new Exception("ReadNext failed on read lanes info header: not all data are successfully read!");
        // Parses the lane records, then CheckBlobSize compares the data size from the header with
        // the size implied by the entry size.
        ParseLanesHeader();

        // check for data size and data in main header
        CheckBlobSize();

        return numBytesRead + numBytesReadReferenceHeader + laneHeaderSize;
      }

      /// <summary>
      /// Re-parses the main header and lane records already in the buffers, for example after
      /// SetDefectData has filled them.
      /// </summary>
      public void GetData()
      {
        ParseMainHeader();
        ParseLanesHeader();
      }

      /// <summary>
      /// Decodes the 94-byte main header from the buffer into the fields and rebuilds the list of
      /// defective lanes from the mask. The byte offsets are those written by SetReferenceData and
      /// SetDefectData.
      /// </summary>
      internal void ParseMainHeader()
      {
        // read unsafe
        unsafe
        {
          // prepare unsafe pointers
          UInt64* pDefectFileEntryDataPtr = (UInt64*)(void*)_entryMainHeaderDataPtr;
          currentEntryNumber = *pDefectFileEntryDataPtr++;
          UInt16* pDefectFileTypePtr = (UInt16*)pDefectFileEntryDataPtr;
          currentEntryType = (nqDefectFileEntryType)(*pDefectFileTypePtr++);
          pDefectFileEntryDataPtr = (UInt64*)pDefectFileTypePtr;
          currentEntrySize = *pDefectFileEntryDataPtr++;
          currentProcessedLine = *pDefectFileEntryDataPtr++;
          currentRepeatNumber = *pDefectFileEntryDataPtr++;
          currentRepeatFlags = (nqDefectRepeatFlags)(*pDefectFileEntryDataPtr++);
          customRepeatAttributes = *pDefectFileEntryDataPtr++;
          UInt64 defectFileReferenceIndexDefectiveLanes = *pDefectFileEntryDataPtr++;
          defectiveLanes = (UInt32)(defectFileReferenceIndexDefectiveLanes & 0x00000000FFFFFFFF);
          referenceEntryNumber = (UInt32)((defectFileReferenceIndexDefectiveLanes & 0xFFFFFFFF00000000) >> 32);
          int* pDefectFileEntryIntDataPtr = (int*)pDefectFileEntryDataPtr;
          regX = *pDefectFileEntryIntDataPtr++;
          regY = *pDefectFileEntryIntDataPtr++;
          // Reference sizes are only taken from reference entries. After a defect entry is parsed
          // they still hold the values of the last reference parsed.
          if (IsReference)
          { // extract reference sizes
            referenceColumnsInUse = (uint)(regX >> 16);
            referenceRowsInUse = (uint)(regY >> 16);
            referenceWidth = (uint)(regX & 0x0000FFFF);
            referenceHeight = (uint)(regY & 0x0000FFFF);
          }
          totalNumberOfBlobs = (uint)(*pDefectFileEntryIntDataPtr++);
          numberOfStoredBlobs = (uint)(*pDefectFileEntryIntDataPtr++);
          sizeOfStoredBlobsData = (uint)(*pDefectFileEntryIntDataPtr++);
          Double* pDefectFileEntryDoubleDataPtr = (Double*)pDefectFileEntryIntDataPtr;
          regQuality = *pDefectFileEntryDoubleDataPtr++;
          pDefectFileEntryDataPtr = (UInt64*)pDefectFileEntryDoubleDataPtr;
          // Clears the reserved word in the working buffer.
          for (long i = 0; i < nqDefectFile.EntryData.defectFileCurrentVersionEntryReservedLong; i++)
          {
            *pDefectFileEntryDataPtr++ = 0;
          }
          // defective lanes to array
          uint defectiveLanesCompare = 0;
          // Same mask decoding as SetDefectData. Lanes 1 to 31 are tested, and each lane's pixel
          // and density values are reset until ParseLanesHeader refills the defective ones.
          uint aMask = 1;
          numberOfDefectiveLanes = 0;
          for (int lane = 1; lane < 32; lane++)
          {
            aMask = aMask << 1;
            laneNumberOfDefectivePixels[lane] = 0; // to verify possible coding error only
            laneErrorDensityPercentMillions[lane] = 0; // to verify possible coding error only
            if ((defectiveLanes & aMask) != noDefectiveLanes)
            {
              defectiveLanesCompare = defectiveLanesCompare | aMask;
              indexOfDefectiveLane[numberOfDefectiveLanes] = lane;
              numberOfDefectiveLanes++;
            }
          }
          // Unused positions are set to 0 so no lane numbers from an earlier entry remain.
          for (uint i = numberOfDefectiveLanes; i < 32; i++)
          {
            indexOfDefectiveLane[i] = 0;
          }
        }
      }

      /// <summary>
      /// The entry's reference (ReferenceColumnsInUse x ReferenceRowsInUse BGRA pixels) into the
      /// buffer's top left corner; the buffer's used area becomes the reference's.
      /// </summary>
      public void AsReferenceImageToBuffer(ExclusiveNativeBuffer aBuffer)
      {
        // Limited to the buffer's size so a larger reference is cropped, not overrun.
        int columns = (int)Math.Min(referenceColumnsInUse, (uint)aBuffer.Width);
        int rows = (int)Math.Min(referenceRowsInUse, (uint)aBuffer.Height);
        byte[] row = new byte[columns * 4];
        aBuffer.Lock();
        try
        {
          for (int y = 0; y < rows; y++)
          {
            // Source rows are packed at referenceColumnsInUse * 4 bytes, as FileWriteEntryImage
            // stored them, while destination rows follow the buffer stride.
            Marshal.Copy(_entryReferenceDataPtr + (int)(y * referenceColumnsInUse * 4), row, 0, row.Length);
            Marshal.Copy(row, 0, aBuffer.MemoryPtr + y * aBuffer.Stride, row.Length);
          }
        }
        finally
        {
          aBuffer.Unlock();
        }
        aBuffer.ColumnsInUse = columns;
        aBuffer.RowsInUse = rows;
      }

      /// <summary>
      /// The entry's defect as it was seen: the reference with the live pixels of the stored
      /// blobs drawn over it.
      /// </summary>
      public void AsDefectImageToBuffer(ExclusiveNativeBuffer aBuffer)
      {
        // The reference is copied first and then the defect pixels drawn over it.
        // AsReferenceImageToBuffer also sets the used area that the bounds test below reads.
        AsReferenceImageToBuffer(aBuffer);
        aBuffer.Lock();
        try
        {
          ForEachDefectPixel((x, y, bgr) =>
          {
            // Pixels outside the used area are dropped. Each pixel is one int32 written at stride
            // * y + 4 * x.
            if (x < aBuffer.ColumnsInUse && y < aBuffer.RowsInUse)
              Marshal.WriteInt32(aBuffer.MemoryPtr, y * aBuffer.Stride + 4 * x, bgr);
          });
        }
        finally
        {
          aBuffer.Unlock();
        }
      }

      /// <summary>
      /// The entry's defect pixels as a mask of one byte a pixel (four a word of the buffer): 1
      /// where a stored blob has a defect pixel, 0 elsewhere in the reference's area.
      /// </summary>
      public void AsDefectMaskToByteBuffer(ExclusiveNativeBuffer aBuffer)
      {
        // The mask uses one byte per pixel, so the column count is capped by the stride in bytes,
        // not by the width.
        int columns = (int)Math.Min(referenceColumnsInUse, (uint)aBuffer.Stride);
        int rows = (int)Math.Min(referenceRowsInUse, (uint)aBuffer.Height);
        aBuffer.Lock();
        try
        {
          byte[] zeros = new byte[columns];
          // The used area is cleared first, so only defect pixels of this entry end up as 1.
          for (int y = 0; y < rows; y++)
            Marshal.Copy(zeros, 0, aBuffer.MemoryPtr + y * aBuffer.Stride, columns);
          ForEachDefectPixel((x, y, bgr) =>
          {
            if (x < columns && y < rows)
              Marshal.WriteByte(aBuffer.MemoryPtr, y * aBuffer.Stride + x, 1);
          });
        }
        finally
        {
          aBuffer.Unlock();
        }
        aBuffer.ColumnsInUse = columns;
        aBuffer.RowsInUse = rows;
      }

      /// <summary>
      /// The defect pixels of the stored blobs with their live colour (0x00RRGGBB): a blob's visual
      /// data holds, row by row from its top, blocks of (x offset | length &lt;&lt; 16) each followed
      /// by its BGR pixels, a 0 block ending the row.
      /// </summary>
      private void ForEachDefectPixel(Action<int, int, int> aPixel)
      {
        // Walks the stored blobs in order and skips those without the defect-pixel flag or without
        // visual data.
        for (uint blob = 0; blob < numberOfStoredBlobs; blob++)
        {
          GotoAndReadBlobHeader(blob);
          if (!CurrentBlob.DefectFlags.HasFlag(nqDefectBlobFlags.dbfHasDefectPixels) || CurrentBlob.VisualDataStream == IntPtr.Zero)
            continue;
          IntPtr data = CurrentBlob.VisualDataStream;
          int offset = 0;
          for (int y = CurrentBlob.Top; y <= CurrentBlob.Bottom; y++)
          {
            // Each non-zero block's low 16 bits give the x offset from the blob's Left and its
            // high 16 bits the pixel count. Three bytes follow per pixel, so 0x00020005 covers
            // Left + 5 and Left + 6 and uses 4 + 6 bytes.
            for (uint block; (block = (uint)Marshal.ReadInt32(data, offset)) != 0; )
            {
              offset += 4;
              for (int i = 0, x = CurrentBlob.Left + (int)(block & 0xFFFF); i < block >> 16; i++, x++, offset += 3)
                aPixel(x, y, Marshal.ReadByte(data, offset) | Marshal.ReadByte(data, offset + 1) << 8 | Marshal.ReadByte(data, offset + 2) << 16);
            }
            // Skips the zero block that ends the row.
            offset += 4;
          }
        }
      }

      /// <summary>
      /// Writes true or false for lanes 1 to 31 from the mask, leaving index 0 untouched. It
      /// returns the count and throws if that differs from the count found when parsing.
      /// </summary>
      public uint FillDefectiveLanesArray(bool[] aDefectiveLanes)
      {
        if (aDefectiveLanes == null)
          throw new ArgumentException("aDefectiveLanes can't be null", "aDefectiveLanes");
        if (aDefectiveLanes.Length < 32)
          throw new ArgumentException("The size of aDefectiveLanes array must be >= 32", "aDefectiveLanes");
        // decode defective lanes
        uint aMask = 1;
        uint defectiveLanesCounted = 0;
        for (int lane = 1; lane < 32; lane++)
        {
          aMask = aMask << 1;
          if ((defectiveLanes & aMask) != noDefectiveLanes)
          {
            aDefectiveLanes[lane] = true;
            defectiveLanesCounted++;
          }
          else
          {
            aDefectiveLanes[lane] = false;
          }
        }
        if (defectiveLanesCounted != numberOfDefectiveLanes)
        {
          throw new Exception(string.Format("Postcondition error: the number of defective lanes must be {0} but counted {1}!", numberOfDefectiveLanes, defectiveLanesCounted));
        }
        return defectiveLanesCounted;
      }

      /// <summary>
      /// Reads totalNumberOfUsedPixels, the only value kept in the reference header.
      /// </summary>
      internal void ParseReferenceHeader()
      {
        // read unsafe
        unsafe
        {
          // prepare unsafe pointers
          UInt32* pDefectFileEntryReferenceContentDataPtr = (UInt32*)(void*)_entryReferenceHeaderDataPtr;
          totalNumberOfUsedPixels = *pDefectFileEntryReferenceContentDataPtr++;
        }
      }

      /// <summary>
      /// Reads one 24-byte record per defective lane, in the order of indexOfDefectiveLane, into
      /// the per-lane arrays.
      /// </summary>
      internal void ParseLanesHeader()
      {
        // read unsafe
        unsafe
        {
          // prepare unsafe pointers
          UInt32* pDefectFileLanePtr = (UInt32*)(void*)LanesHeaderPtr;
          for (int i = 0; i < numberOfDefectiveLanes; i++)
          {
            int index = indexOfDefectiveLane[i];
            laneFlags[index] = (nqDefectLaneFlags)(*pDefectFileLanePtr++);
            laneNumberOfDefectivePixels[index] = *pDefectFileLanePtr++;
            laneErrorDensityPercentMillions[index] = *pDefectFileLanePtr++;
            laneNumberOfDetectedBlobs[index] = *pDefectFileLanePtr++;
            laneNumberOfStoredBlobs[index] = *pDefectFileLanePtr++;
            laneAttributes[index] = *pDefectFileLanePtr++;
          }
        }
      }

      /// <summary>
      /// Entry size minus main header and lane records must equal the stored data size. With 142
      /// header bytes and 5000 blob bytes, the entry size must be 5142.
      /// </summary>
      internal uint CheckBlobSize()
      {
        int blobsDataSize = (int)((ulong)currentEntrySize - (ulong)TotalMainHeaderSize);
        if (SizeOfStoredBlobsOrReferenceData != blobsDataSize)
          throw new Exception("CheckBlobSize: calculated size of defect blobs data is not equal to provided size of defect blobs data!");
        return (uint)blobsDataSize;
      }

      #region Nested Types

      /// <summary>
      /// View of one packed blob. It has a 22-byte header of flags (uint16), defect pixels, run
      /// blocks and live pixels (int32 each), then left, top, right and bottom (uint16 each),
      /// followed by the visual data.
      /// </summary>
      public class Blob
      {

        private nqDefectFile.EntryData entryData;
        private nqDefectBlobFlags defectFlags;
        private ushort blobLeft;
        private ushort blobTop;
        private ushort blobRight;
        private ushort blobBottom;
        private int numberOfDefectPixels;
        private int numberOfLivePixels;
        private int numberOfRleBlocks;
        private IntPtr visualDataStream;

        public nqDefectBlobFlags DefectFlags { get { return defectFlags; } internal set { defectFlags = value; } }

        public ushort Left { get { return blobLeft; } internal set { blobLeft = value; } }

        public ushort Top { get { return blobTop; } internal set { blobTop = value; } }

        public ushort Right { get { return blobRight; } internal set { blobRight = value; } }

        public ushort Bottom { get { return blobBottom; } internal set { blobBottom = value; } }

        /// <summary>
        /// Bounds are inclusive, so Left 10 and Right 20 give a width of 11.
        /// </summary>
        public int Width { get { return blobRight - blobLeft + 1; } }

        public int Height { get { return blobBottom - blobTop + 1; } }

        public int NumberOfDefectPixels { get { return numberOfDefectPixels; } internal set { numberOfDefectPixels = value; } }

        public int NumberOfLivePixels { get { return numberOfLivePixels; } internal set { numberOfLivePixels = value; } }

        public int NumberOfRleBlocks { get { return numberOfRleBlocks; } internal set { numberOfRleBlocks = value; } }

        public IntPtr VisualDataStream { get { return visualDataStream; } internal set { visualDataStream = value; } }

        /// <summary>
        /// For example, 4 blocks and 10 live pixels take 4 * 4 + 3 * 10 = 46 bytes.
        /// </summary>
        public int VisualDataLength
        {
          get
          {
            // live image is compressed and contains contour markers, 32bit rle blocks and 24bit live pixels
            return 4 * numberOfRleBlocks + 3 * numberOfLivePixels;
          }
        }

        public readonly int HeaderSize = 22;
        public Blob(nqDefectFile.EntryData aDefectFileEntryData)
        {
          entryData = aDefectFileEntryData;
        }

        /// <summary>
        /// Parses the header at aWorkingArea directly. The visual data starts 22 bytes later.
        /// </summary>
        public void ReadBlobHeader(IntPtr aWorkingArea)
        {
          unsafe
          {
            UInt16* pBlobPtr = (UInt16*)(void*)aWorkingArea;
            defectFlags = (nqDefectBlobFlags)(*pBlobPtr++);
            int* p32Ptr = (int*)pBlobPtr;
            numberOfDefectPixels = *p32Ptr++;
            numberOfRleBlocks = *p32Ptr++;
            numberOfLivePixels = *p32Ptr++;
            UInt16* pPoint = (UInt16*)p32Ptr;
            blobLeft = *pPoint++;
            blobTop = *pPoint++;
            blobRight = *pPoint++;
            blobBottom = *pPoint++;
            visualDataStream = (IntPtr)pPoint;
          }
        }

        internal IntPtr SeekAndParseHeader(uint aIndex)
        {
          return SeekAndParseHeader(entryData.BlobsDataPtr, aIndex);
        }

        /// <summary>
        /// Hops through the blobs from the start of the buffer using each header's lengths. The
        /// loop parses blobs 0 to aIndex, and the coordinates are read from the last one. With the
        /// two 68-byte blobs, index 1 reads its coordinates at offset 82 and returns offset 90.
        /// </summary>
        internal unsafe IntPtr SeekAndParseHeader(IntPtr aWorkingArea, uint aIndex)
        {
          uint idx = 0;
          int* p32Ptr = (int*)(uint*)0;
          // iterate
          while (idx <= aIndex)
          {
            UInt16* pBlobPtr = (UInt16*)(void*)aWorkingArea;
            defectFlags = (nqDefectBlobFlags)(*pBlobPtr++);
            p32Ptr = (int*)pBlobPtr;
            numberOfDefectPixels = *p32Ptr++;
            numberOfRleBlocks = *p32Ptr++;
            numberOfLivePixels = *p32Ptr++;
            aWorkingArea += HeaderSize + VisualDataLength;
            ++idx;
          }
          // found
          UInt16* pPoint = (UInt16*)p32Ptr;
          blobLeft = *pPoint++;
          blobTop = *pPoint++;
          blobRight = *pPoint++;
          blobBottom = *pPoint++;
          visualDataStream = (IntPtr)pPoint;
          return visualDataStream;
        }

        /// <summary>
        /// Writes the 22-byte header and returns the address where this blob's visual data must
        /// follow.
        /// </summary>
        public unsafe IntPtr WriteBlobHeader(IntPtr aWorkingArea)
        {
          UInt16* pBlobPtr = (UInt16*)(void*)aWorkingArea;
          *pBlobPtr++ = (UInt16)defectFlags;
          int* p32Ptr = (int*)pBlobPtr;
          *p32Ptr++ = numberOfDefectPixels;
          *p32Ptr++ = numberOfRleBlocks;
          *p32Ptr++ = numberOfLivePixels;
          UInt16* pPoint = (UInt16*)p32Ptr;
          *pPoint++ = blobLeft;
          *pPoint++ = blobTop;
          *pPoint++ = blobRight;
          *pPoint++ = blobBottom;
          return aWorkingArea + HeaderSize;
        }
      }

      /// <summary>
      /// View of one lane's values in the owning entry's per-lane arrays. It holds only the
      /// selected real lane number.
      /// </summary>
      public class Lane
      {
        private nqDefectFile.EntryData entryData;
        private int realLaneNumber;

        public int RealLaneNumber
        {
          get { return realLaneNumber; }
        }

        public nqDefectLaneFlags Flags
        {
          get { return entryData.laneFlags[realLaneNumber]; }
        }

        public uint NumberOfDefectivePixels
        {
          get { return entryData.laneNumberOfDefectivePixels[realLaneNumber]; }
        }
        public uint ErrorDensityPercentMillions
        {
          get { return entryData.laneErrorDensityPercentMillions[realLaneNumber]; }
        }
        public uint NumberOfDetectedBlobs
        {
          get { return entryData.laneNumberOfDetectedBlobs[realLaneNumber]; }
        }
        public uint NumberOfStoredBlobs
        {
          get { return entryData.laneNumberOfStoredBlobs[realLaneNumber]; }
        }
        public uint Attributes
        {
          get { return entryData.laneAttributes[realLaneNumber]; }
        }

        public Lane(nqDefectFile.EntryData aDefectFileEntryData)
        {
          entryData = aDefectFileEntryData;
        }

        /// <summary>
        /// Maps a position among the defective lanes to the real lane number. With mask 40,
        /// position 0 gives lane 3 and position 1 gives lane 5.
        /// </summary>
        public void SelectIndexedPosition(uint aIndexedPosition) // aIndexedPosition between [0, defectiveLanes]
        {
          realLaneNumber = entryData.indexOfDefectiveLane[aIndexedPosition];
        }

        /// <summary>
        /// Performs the same lookup as SelectIndexedPosition.
        /// </summary>
        public void SelectRealNumber(uint aIndexedPosition)
        {
          realLaneNumber = entryData.indexOfDefectiveLane[aIndexedPosition];
        }
      }
      #endregion
    }

    /// <summary>
    /// File header kept in a pinned 104-byte buffer. Write serializes the fields into it and writes
    /// it, and Read reads the stored size first and then the rest before parsing.
    /// </summary>
    public class HeaderData : IDisposable
    {
      private bool disposed;
      public void Dispose()
      {
        this.Dispose(true);
        GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Unpins the buffer only when disposing. The managed array itself is left to the collector.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
        if (!disposed)
        {
          if (disposing)
          {
            TryUnlock();
          }
          disposed = true;
        }
      }

      ~HeaderData()
      {
        // Do not re-create Dispose clean-up code here.
        // Calling Dispose(false) is optimal in terms of
        // readability and maintainability.
        Dispose(false);
      }
      /// <summary>
      /// Layout: 12 uint32 fields (48 bytes), the ticks (8), four uint64 counters (32), giving 88
      /// data bytes, plus two reserved uint64 words for 104.
      /// </summary>
      public const uint defectFileCurrentVersionCurrentVersion = 1;
      public const uint defectFileCurrentVersionHeaderDataSize = 88;
      public const uint defectFileCurrentVersionHeaderReservedLong = 2;
      public const uint defectFileCurrentVersionHeaderSize = 104;
      internal uint defectFileCurrentVersion = 1;//Keep Value, it can not obtained by EntriesData
      /// <summary>
      /// Current-version defaults, replaced by the values stored in the file when Read runs.
      /// </summary>
      internal uint defectFileHeaderSize = 104;
      internal uint defectFileEntryInfoSize = 94;
      internal uint defectFileLaneInfoSize = 24;
      internal uint maxSizeOfStoredBlobsData;
      internal uint maxSizeOfStoredReferenceData;
      // write + read
      private byte[] defectFileHeader;
      private GCHandle _dataGch;
      private IntPtr _dataPtr = IntPtr.Zero;
      // readonly local info
      public DateTime defectFileLocalTime;
      public DateTime defectFileUtcTime;
      internal long defectFileUtcTimeTicks;
      /// <summary>
      /// Running byte size of the file as written, starting with the header. WriteEntry uses it as
      /// the offset of the next entry.
      /// </summary>
      internal ulong defectFileTotalSize;
      internal ulong defectFileTotalNumberOfEntries;
      internal ulong defectFileNumberOfReferenceEntries;
      internal ulong defectFileNumberOfDefectEntries;
      internal uint numberOfActiveLanes;
      internal uint referenceEntryWidth;
      internal uint referenceEntryHeight;
      internal uint referenceEntryMaxColumnsInUse;
      internal uint referenceEntryMaxRowsInUse;
      internal nqReferenceEntryPixelFormat referenceEntryPixelFormat;
      // constructor
      public HeaderData(nqReferenceEntryPixelFormat aReferenceEntryPixelFormat, uint aNumberOfActiveLanes, uint aReferenceEntryWidth, uint aReferenceEntryHeight,
              byte[] array)
      {
        referenceEntryPixelFormat = aReferenceEntryPixelFormat;
        numberOfActiveLanes = aNumberOfActiveLanes;
        referenceEntryWidth = aReferenceEntryWidth;
        referenceEntryHeight = aReferenceEntryHeight;

        // A given array is used as is and must hold at least the stored header size, because Read
        // checks the size against this array's length.
        if (array == null)
          defectFileHeader = new byte[defectFileCurrentVersionHeaderSize];
        else
          defectFileHeader = array;

        TryLock();
      }

      /// <summary>
      /// Pins only once. _dataPtr stays IntPtr.Zero until pinned and again after TryUnlock.
      /// </summary>
      private void TryLock()
      {
        if (_dataPtr == IntPtr.Zero)
        {
          _dataGch = GCHandle.Alloc(defectFileHeader, GCHandleType.Pinned);
          _dataPtr = _dataGch.AddrOfPinnedObject();
        }
      }

      public void TryUnlock()
      {
        if (_dataPtr != IntPtr.Zero)
        {
          _dataGch.Free();
          _dataPtr = IntPtr.Zero;
        }
      }

      /// <summary>
      /// Serializes every field into the pinned buffer at the byte offsets noted at the constants
      /// and writes 104 bytes at the current file position. A short write throws.
      /// </summary>
      public uint Write(int hFile)
      {
        uint numBytesWritten;
        unsafe
        {
          UInt32* pDefectFileHeaderPtr = (UInt32*)(void*)_dataPtr;
          *pDefectFileHeaderPtr++ = defectFileCurrentVersionHeaderSize;
          *pDefectFileHeaderPtr++ = defectFileCurrentVersionCurrentVersion;
          *pDefectFileHeaderPtr++ = nqDefectFile.EntryData.defectFileCurrentVersionEntryInfoSize;
          *pDefectFileHeaderPtr++ = nqDefectFile.EntryData.defectFileCurrentVersionLaneInfoSize;
          *pDefectFileHeaderPtr++ = numberOfActiveLanes; // first reserved UInt32 is used to store current number of active lanes
          *pDefectFileHeaderPtr++ = referenceEntryWidth; // second reserved UInt32 is used to store reference entry width + height in pixels (max values)
          *pDefectFileHeaderPtr++ = referenceEntryHeight;
          *pDefectFileHeaderPtr++ = referenceEntryMaxColumnsInUse;
          *pDefectFileHeaderPtr++ = referenceEntryMaxRowsInUse;
          *pDefectFileHeaderPtr++ = (uint)referenceEntryPixelFormat;
          *pDefectFileHeaderPtr++ = maxSizeOfStoredBlobsData;
          *pDefectFileHeaderPtr++ = maxSizeOfStoredReferenceData;
          // Ticks at byte 48, then total size, entry count, reference count and defect count at
          // bytes 56 to 87.
          Int64* pDefectFileHeaderLongPtr = (Int64*)pDefectFileHeaderPtr;
          *pDefectFileHeaderLongPtr++ = defectFileUtcTimeTicks;
          UInt64* pDefectFileHeaderUint64Ptr = (UInt64*)pDefectFileHeaderLongPtr;
          *pDefectFileHeaderUint64Ptr++ = defectFileTotalSize;
          *pDefectFileHeaderUint64Ptr++ = defectFileTotalNumberOfEntries;
          *pDefectFileHeaderUint64Ptr++ = defectFileNumberOfReferenceEntries;
          *pDefectFileHeaderUint64Ptr++ = defectFileNumberOfDefectEntries;
          // The two reserved words (bytes 88 to 103) are written as zero.
          for (long i = 0; i < nqDefectFile.HeaderData.defectFileCurrentVersionHeaderReservedLong; i++)
          {
            *pDefectFileHeaderUint64Ptr++ = 0;
          }
        }
        bool isDataSuccessfullyWritten =
                Kernel32.WriteFile(hFile,
                        _dataPtr,
                        defectFileCurrentVersionHeaderSize,
                        out numBytesWritten,
                        IntPtr.Zero);
        if (!isDataSuccessfullyWritten || numBytesWritten != defectFileCurrentVersionHeaderSize)
          throw new Exception("Write defect file header failed: not all data are successfully written!");
        return numBytesWritten;
      }

      /// <summary>
      /// Moves to offset 0 and writes, overwriting the header written at creation. The returned
      /// byte count is not added to the total size.
      /// </summary>
      public uint WriteAtBegin(int hFile)
      {
        long newFilePointer;
        Kernel32.SetFilePointerEx(hFile, 0, out newFilePointer, Kernel32.MoveMethod.FileBegin);
        return Write(hFile);
      }

      /// <summary>
      /// Reads the 4-byte stored header size, then the remaining bytes, then parses the fields. The
      /// return value (for example 4 + 100 = 104) is the offset of the first entry.
      /// </summary>
      public uint Read(int hFile)
      {
        uint numByteReadingSize;
        bool isReadOk = Kernel32.ReadFile(hFile, 
                        _dataPtr, 4, out numByteReadingSize, IntPtr.Zero);
        if (!isReadOk || numByteReadingSize != 4)
          throw new Exception("Read defect file header failed: can't read the size of header!");
        uint numBytesRead;
        unsafe
        { // prepare unsafe pointers
          // The stored size must lie between 4 and the buffer length, so reading the rest cannot
          // overrun the pinned buffer.
          uint storedHeaderSize = *(uint*)(void*)_dataPtr;
          if (storedHeaderSize < 4 || storedHeaderSize > (uint)defectFileHeader.Length)
            throw new Exception(string.Format("Read defect file header failed: header size {0} is out of range!", storedHeaderSize));
          uint bytesToRead = storedHeaderSize - 4;
          isReadOk = Kernel32.ReadFile(hFile,
                          _dataPtr + 4,
                          bytesToRead,
                          out numBytesRead,
                          IntPtr.Zero);
          if (!isReadOk || numBytesRead != bytesToRead)
            throw new Exception("Read defect file header failed: can't read the header data!");
          UInt32* pDefectFileHeaderPtr = (UInt32*)(void*)_dataPtr;
          defectFileHeaderSize = *pDefectFileHeaderPtr++;
          defectFileCurrentVersion = *pDefectFileHeaderPtr++;
          defectFileEntryInfoSize = *pDefectFileHeaderPtr++;
          defectFileLaneInfoSize = *pDefectFileHeaderPtr++;
          numberOfActiveLanes = *pDefectFileHeaderPtr++; // first reserved UInt32 is used to store current number of active lanes
          referenceEntryWidth = *pDefectFileHeaderPtr++; // second reserved UInt32 is used to store reference entry width + height in pixels
          referenceEntryHeight = *pDefectFileHeaderPtr++;
          referenceEntryMaxColumnsInUse = *pDefectFileHeaderPtr++;
          referenceEntryMaxRowsInUse = *pDefectFileHeaderPtr++;
          referenceEntryPixelFormat = (nqReferenceEntryPixelFormat)(*pDefectFileHeaderPtr++);
          maxSizeOfStoredBlobsData = *pDefectFileHeaderPtr++;
          maxSizeOfStoredReferenceData = *pDefectFileHeaderPtr++;
          Int64* pDefectFileHeaderLongPtr = (Int64*)pDefectFileHeaderPtr;
          defectFileUtcTimeTicks = *pDefectFileHeaderLongPtr++;
          UInt64* pDefectFileHeaderUint64Ptr = (UInt64*)pDefectFileHeaderLongPtr;
          defectFileTotalSize = *pDefectFileHeaderUint64Ptr++;
          defectFileTotalNumberOfEntries = *pDefectFileHeaderUint64Ptr++;
          defectFileNumberOfReferenceEntries = *pDefectFileHeaderUint64Ptr++;
          defectFileNumberOfDefectEntries = *pDefectFileHeaderUint64Ptr++;
          // Times are rebuilt from the stored ticks, with the local copy derived from them.
          defectFileUtcTime = new DateTime(defectFileUtcTimeTicks);
          defectFileLocalTime = defectFileUtcTime.ToLocalTime();
        }
        // The bytes read must add up to the header size stored in the file.
        if (!isReadOk || numByteReadingSize + numBytesRead != defectFileHeaderSize)
          throw new Exception("Read defect file header failed: not all data are successfully read!");
        return numByteReadingSize + numBytesRead;
      }
    }
    #endregion
  }
}
