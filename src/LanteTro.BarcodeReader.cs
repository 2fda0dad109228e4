/*
 * Wraps a native barcode-reading library in a managed class. A BarcodeReader creates one native
 * reader instance in its constructor and passes that handle as the first argument to every native
 * call. Its properties forward each get and set straight to a matching pair of native functions,
 * so all settings live in the native instance and none are cached here. Each scan method calls a
 * native scan, takes its return as the number of barcodes found, and then calls
 * LoadBarcodeResults, which queries the native reader index by index and refills Results. Results
 * therefore holds only the outcome of the most recent scan.
 */
using System;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

namespace LanteTro
{
    /// <summary>
    /// One decoded barcode, assembled by LoadBarcodeResults from five separate native queries that
    /// share the same index.
    /// </summary>
    public struct BARCODE_RESULT
    {
        public string Data;
        public BARCODE_TYPE Type;
        public BARCODE_DIRECTION Direction;
        /// <summary>
        /// Built from the native left, top, right and bottom edges, with width and height taken as
        /// differences.
        /// </summary>
        public Rectangle BoundRect;
        /// <summary>
        /// Copied from fGetBarcodePageNo for the same index.
        /// </summary>
        public int PageNo;
    };

    /// <summary>
    /// The numeric values are compared directly with the integers the native library returns,
    /// because LoadBarcodeResults casts them without any lookup. They are not consecutive, so
    /// renumbering or reordering members would mislabel results.
    /// </summary>
    public enum BARCODE_TYPE
    {
        _UNKNOWN				   = 0,
        _CODABAR					 = 1,
        _CODE11               = 2,
        _CODE128              = 3,
        _CODE25_INTERLEAVED   = 4,
        _CODE25_INDUSTRIAL    = 5,
        _CODE39               = 6,
        _CODE39_EXTENDED      = 7,
        _CODE93				       = 8,
        _UPCA					       = 43,
        _UPCE					       = 46,
        _EAN13				       = 12,
        _EAN8				         = 15
    };

    /// <summary>
    /// Each value is a single bit, and _NONE takes 0 implicitly. ScanDirection takes a plain int,
    /// not this enum.
    /// </summary>
    public enum BARCODE_DIRECTION
    {
        _NONE,
        _LEFT2RIGHT   = 1,
        _RIGHT2LEFT   = 2,
        _TOP2BOTTOM   = 4,
        _BOTTOM2TOP   = 8,
    };

    /// <summary>
    /// Sent to the checksum setters as its integer value and read back by a cast, so the numbers
    /// must match what the native functions expect.
    /// </summary>
    public enum CHECKSUM
    {
        _NO_CHECKSUM		      = 0,
        _CHECKSUM_AND_HIDE	  = 1,
        _CHECKSUM_AND_SHOW	  = 2,
    };

    /// <summary>
    /// Passed to SetScanRect as its mode argument, cast to int.
    /// </summary>
    public enum MEASUREUNIT
    {
        _PIXEL		   = 0,
        _PERCENTAGE	   = 1
    };

    /// <summary>
    /// Managed front end for one native reader instance. It is not thread-safe by construction:
    /// scans and setting changes all act on the same handle and the same Results collection.
    /// </summary>
    public class BarcodeReader
    {
        #region Win32 GDI Imports

        /// <summary>
        /// Used only to release the GDI bitmap that Bitmap.GetHbitmap creates in
        /// ScanBarcodeFromBitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);
        #endregion

        #region Win32 Imports

        /// <summary>
        /// Each getter and setter pair below takes the reader handle first. The int return of every
        /// setter is discarded by the matching property.
        /// </summary>
        [DllImport("BarcodeR.dll")]
        static extern int fGetThresholdLevel(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetThresholdLevel(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetScanDirection(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetScanDirection(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetScanInterval(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetScanInterval(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetMinMatching(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetMinMatching(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetPrefMatching(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetPrefMatching(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetMinSeparation(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetMinSeparation(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetMinSpaceWidth(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetMinSpaceWidth(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetQuietZoneSize(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetQuietZoneSize(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetSkewTolerance(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetSkewTolerance(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetMaxLength(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetMaxLength(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetMinLength(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetMinLength(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetScanPageNo(IntPtr hReader);
        [DllImport("BarcodeR.dll")]
        static extern int fSetScanPageNo(IntPtr hReader, int value);

        /// <summary>
        /// These functions return and take bool with default P/Invoke marshaling, which treats bool
        /// as a four-byte Win32 BOOL.
        /// </summary>
        [DllImport("BarcodeR.dll")]
        static extern bool fGetMedianFilter(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetMedianFilter(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetOverSampling(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetOverSampling(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetMultipleRead(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetMultipleRead(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetOnlyNumeric(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetOnlyNumeric(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetAllowDuplicateValues(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetAllowDuplicateValues(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadCodabar(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadCodabar(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadCode11(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadCode11(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadCode128(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadCode128(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadCode25Interleaved(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadCode25Interleaved(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadCode25Industrial(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadCode25Industrial(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadCode39(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadCode39(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadCode39Extended(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadCode39Extended(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadCode93(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadCode93(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadEAN13(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadEAN13(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadEAN8(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadEAN8(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadUPCA(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadUPCA(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadUPCE(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadUPCE(IntPtr hReader, bool value);

        [DllImport("BarcodeR.dll")]
        static extern bool fGetReadPatchCodes(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern bool fSetReadPatchCodes(IntPtr hReader, bool value);



        /// <summary>
        /// The checksum functions use plain ints, which the CHECKSUM properties cast to and from
        /// the enum.
        /// </summary>
        [DllImport("BarcodeR.dll")]
        static extern int fGetCode11Checksum(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetCode11Checksum(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetCode25Checksum(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetCode25Checksum(IntPtr hReader, int value);

        [DllImport("BarcodeR.dll")]
        static extern int fGetCode39Checksum(IntPtr hReader);

        [DllImport("BarcodeR.dll")]
        static extern int fSetCode39Checksum(IntPtr hReader, int value);


        /// <summary>
        /// Returns the handle that the constructor stores in m_hReader.
        /// </summary>
        [DllImport("BarcodeR.dll")]
        static extern IntPtr fCreateReaderInstance();

        [DllImport("BarcodeR.dll")]
        static extern void fDestroyReaderInstance(IntPtr hReader);

        /// <summary>
        /// A string parameter without an explicit CharSet is marshaled as ANSI by default.
        /// </summary>
        [DllImport("BarcodeR.dll")]
        static extern int fSetRegisterCode(IntPtr hReader, string Code);

        [DllImport("BarcodeR.dll")]
        static extern int fScanBarcodeFromFile(IntPtr hReader, string Filename);

        [DllImport("BarcodeR.dll")]
        static extern int fScanBarcodeFromBitmap(IntPtr hReader, IntPtr hBitmap);

        [DllImport("BarcodeR.dll")]
        static extern int fScanBarcodeFromHandle(IntPtr hReader, IntPtr hDIB);


        [DllImport("BarcodeR.dll")]
        static extern int fSetScanRect(IntPtr hReader, int nLeft, int nTop, int nRight, int nBottom, int nMode);

        /// <summary>
        /// The native side fills the caller's StringBuilder with at most nBufferSize characters.
        /// CharSet.Ansi makes the marshaler convert the returned bytes into a .NET string.
        /// </summary>
        [DllImport("BarcodeR.dll", CharSet = CharSet.Ansi)]
        static extern int fGetBarcodeString(IntPtr hReader, int nIndex, int nBufferSize, StringBuilder lpszBarcode);

        /// <summary>
        /// The four edges come back through out parameters, and LoadBarcodeResults turns them into
        /// a Rectangle.
        /// </summary>
        [DllImport("BarcodeR.dll")]
        static extern int fGetBarcodePosition(IntPtr hReader, int nIndex, out int nLeft, out int nTop, out int nRight, out int nBottom);

        [DllImport("BarcodeR.dll")]
        static extern int fGetBarcodeType(IntPtr hReader, int nIndex);

        [DllImport("BarcodeR.dll")]
        static extern int fGetBarcodeDirection(IntPtr hReader, int nIndex);

        [DllImport("BarcodeR.dll")]
        static extern int fGetBarcodePageNo(IntPtr hReader, int nIndex);


        [DllImport("BarcodeR.dll")]
        static extern string fConvertUPCEToEAN13(IntPtr hReader, string sUPCE);
        #endregion

        /// <summary>
        /// Handle owned by this object for its whole life. It is created in the constructor and
        /// destroyed only in the finalizer. It is never checked against IntPtr.Zero before use.
        /// </summary>
        private IntPtr m_hReader;
        /// <summary>
        /// Public field whose contents LoadBarcodeResults clears and refills after every scan. Any
        /// reference a caller keeps to it will see the next scan's results.
        /// </summary>
        public Collection<BARCODE_RESULT> Results;

        public BarcodeReader()
        {
            // All later property accesses and scans depend on this handle, so the instance must
            // exist before anything else is called.
            m_hReader = fCreateReaderInstance();
            Results = new Collection<BARCODE_RESULT>();
        }
        /// <summary>
        /// With no Dispose method, the native instance stays alive until the garbage collector
        /// finalizes this object, and the release then runs on the finalizer thread.
        /// </summary>
        ~BarcodeReader()
        {
            fDestroyReaderInstance(m_hReader);
        }

        /// <summary>
        /// Every get makes a native call, so reading a property twice may return different values
        /// if the native side changes them.
        /// </summary>
        public int ThresholdLevel
        {
            get { return fGetThresholdLevel(m_hReader); }
            set { fSetThresholdLevel(m_hReader, value); }
        }
        /// <summary>
        /// Takes a raw int rather than BARCODE_DIRECTION, so the caller chooses the numeric value
        /// directly.
        /// </summary>
        public int ScanDirection
        {
            get { return fGetScanDirection(m_hReader); }
            set { fSetScanDirection(m_hReader, value); }
        }
        public int ScanInterval
        {
            get { return fGetScanInterval(m_hReader); }
            set { fSetScanInterval(m_hReader, value); }
        }
        public int MinMatching
        {
            get { return fGetMinMatching(m_hReader); }
            set { fSetMinMatching(m_hReader, value); }
        }
        public int PrefMatching
        {
            get { return fGetPrefMatching(m_hReader); }
            set { fSetPrefMatching(m_hReader, value); }
        }
        public int MinSeparation
        {
            get { return fGetMinSeparation(m_hReader); }
            set { fSetMinSeparation(m_hReader, value); }
        }
        public int QuietZoneSize
        {
            get { return fGetQuietZoneSize(m_hReader); }
            set { fSetQuietZoneSize(m_hReader, value); }
        }

        public bool ReadCodabar
        {
            get { return fGetReadCodabar(m_hReader); }
            set { fSetReadCodabar(m_hReader, value); }
        }
        public bool ReadCode11
        {
            get { return fGetReadCode11(m_hReader); }
            set { fSetReadCode11(m_hReader, value); }
        }
        public bool ReadCode128
        {
            get { return fGetReadCode128(m_hReader); }
            set { fSetReadCode128(m_hReader, value); }
        }
        public bool ReadCode25Industrial
        {
            get { return fGetReadCode25Industrial(m_hReader); }
            set { fSetReadCode25Industrial(m_hReader, value); }
        }
        public bool ReadCode25Interleaved
        {
            get { return fGetReadCode25Interleaved(m_hReader); }
            set { fSetReadCode25Interleaved(m_hReader, value); }
        }
        public bool ReadCode39
        {
            get { return fGetReadCode39(m_hReader); }
            set { fSetReadCode39(m_hReader, value); }
        }
        public bool ReadCode39Extended
        {
            get { return fGetReadCode39Extended(m_hReader); }
            set { fSetReadCode39Extended(m_hReader, value); }
        }
        public bool ReadCode93
        {
            get { return fGetReadCode93(m_hReader); }
            set { fSetReadCode93(m_hReader, value); }
        }
        public bool ReadEAN8
        {
            get { return fGetReadEAN8(m_hReader); }
            set { fSetReadEAN8(m_hReader, value); }
        }
        public bool ReadEAN13
        {
            get { return fGetReadEAN13(m_hReader); }
            set { fSetReadEAN13(m_hReader, value); }
        }
        public bool ReadUPCA
        {
            get { return fGetReadUPCA(m_hReader); }
            set { fSetReadUPCA(m_hReader, value); }
        }
        public bool ReadUPCE
        {
            get { return fGetReadUPCE(m_hReader); }
            set { fSetReadUPCE(m_hReader, value); }
        }
        public int SkewTolerance
        {
            get { return fGetSkewTolerance(m_hReader); }
            set { fSetSkewTolerance(m_hReader, value); }
        }
        public int MaxLength
        {
            get { return fGetMaxLength(m_hReader); }
            set { fSetMaxLength(m_hReader, value); }
        }
        public int MinLength
        {
            get { return fGetMinLength(m_hReader); }
            set { fSetMinLength(m_hReader, value); }
        }
        public int ScanPageNo
        {
            get { return fGetScanPageNo(m_hReader); }
            set { fSetScanPageNo(m_hReader, value); }
        }


        public bool OverSampling
        {
            get { return fGetOverSampling(m_hReader); }
            set { fSetOverSampling(m_hReader, value); }
        }
        public bool MultipleRead
        {
            get { return fGetMultipleRead(m_hReader); }
            set { fSetMultipleRead(m_hReader, value); }
        }
        public bool OnlyNumeric
        {
            get { return fGetOnlyNumeric(m_hReader); }
            set { fSetOnlyNumeric(m_hReader, value); }
        }
        public bool AllowDuplicateValues
        {
            get { return fGetAllowDuplicateValues(m_hReader); }
            set { fSetAllowDuplicateValues(m_hReader, value); }
        }

        /// <summary>
        /// If the native function returns an integer with no named CHECKSUM member, the cast still
        /// succeeds and the property yields that unnamed value.
        /// </summary>
        public CHECKSUM Code11Checksum
        {
            get { return (CHECKSUM)fGetCode11Checksum(m_hReader); }
            set { fSetCode11Checksum(m_hReader, (int)value); }
        }

        public CHECKSUM Code25Checksum
        {
            get { return (CHECKSUM)fGetCode25Checksum(m_hReader); }
            set { fSetCode25Checksum(m_hReader, (int)value); }
        }

        public CHECKSUM Code39Checksum
        {
            get { return (CHECKSUM)fGetCode39Checksum(m_hReader); }
            set { fSetCode39Checksum(m_hReader, (int)value); }
        }


        /// <summary>
        /// Write-only. There is no getter, and the native return value is discarded.
        /// </summary>
        public string RegisterCode
        {
            set { fSetRegisterCode(m_hReader, value); }
        }

        /// <summary>
        /// Rebuilds Results from the native reader's current results for indexes 0 to nBarcode − 1.
        /// If nBarcode is zero or negative, the loop does not run and Results is left empty, so a
        /// failed or empty scan also clears the previous results.
        /// </summary>
        private void LoadBarcodeResults(int nBarcode)
        {
            // Clearing first keeps results from an earlier scan out of Results.
            Results.Clear();

            for (int i = 0; i < nBarcode; i++)
            {
                BARCODE_RESULT result = new BARCODE_RESULT();

                // The same value, 255, is used as the builder's capacity and as the buffer size
                // passed to native code, so the native write stays within the space the builder
                // provides.
                StringBuilder strBarcode = new StringBuilder(255);
                // The return value of this call is ignored, so Data holds whatever the builder
                // contains afterwards.
                fGetBarcodeString(m_hReader, i, 255, strBarcode);
                result.Data = strBarcode.ToString();

                // The cast does not check its input. A code with no named member stays as its
                // raw number. Because the direction values are single bits, a combined code such
                // as 3 would appear as _LEFT2RIGHT | _RIGHT2LEFT rather than fail.
                result.Direction = (BARCODE_DIRECTION)fGetBarcodeDirection(m_hReader, i);

                // Cast without validation, in the same way as Direction above.
                result.Type = (BARCODE_TYPE)fGetBarcodeType(m_hReader, i);

                int nLeft, nTop, nRight, nBottom;
                // The status returned here is not checked. The out parameters are used as they
                // come back.
                fGetBarcodePosition(m_hReader, i, out nLeft, out nTop, out nRight, out nBottom);
                // Example: left 10, top 20, right 110, bottom 50 gives Rectangle(10, 20, 100, 30),
                // that is X 10, Y 20, width 100 and height 30.
                result.BoundRect = new Rectangle(nLeft, nTop, nRight - nLeft, nBottom - nTop);

                result.PageNo = fGetBarcodePageNo(m_hReader, i);

                // The struct is added by value, so later changes to the local result would not
                // reach the collection.
                Results.Add(result);

            }
        }

        /// <summary>
        /// Passes the file name to the native scanner, which opens the file. The returned count
        /// drives LoadBarcodeResults and is also returned to the caller unchanged.
        /// </summary>
        public int ScanBarcodeFromFile(string Filename)
        {
            
            int nBarcode = fScanBarcodeFromFile(m_hReader, Filename);

            LoadBarcodeResults(nBarcode);

            return nBarcode;
        }
        public int ScanBarcodeFromBitmap(Bitmap bmp)
        {
            // GetHbitmap creates a separate GDI bitmap from the managed Bitmap. The caller must
            // free that bitmap with DeleteObject, or a GDI handle leaks on every scan.
            IntPtr hBitmap = bmp.GetHbitmap();
            int nBarcode = fScanBarcodeFromBitmap(m_hReader, hBitmap);

            // The bitmap is deleted after the native scan returns and before the results are
            // loaded. LoadBarcodeResults reads only from the native reader, not from the bitmap.
            DeleteObject(hBitmap);

            LoadBarcodeResults(nBarcode);

            return nBarcode;
        }

        /// <summary>
        /// Unlike the Bitmap overload, this method does not free hDIB, so the handle stays with the
        /// caller.
        /// </summary>
        public int ScanBarcodeFromHandle(IntPtr hDIB)
        {

            int nBarcode = fScanBarcodeFromHandle(m_hReader, hDIB);

            LoadBarcodeResults(nBarcode);

            return nBarcode;
        }


        /// <summary>
        /// Forwards the four edges and the unit, cast from MEASUREUNIT to int, to the native
        /// reader, and returns the native result without interpreting it.
        /// </summary>
        public int SetScanRect(int nLeft, int nTop, int nRight, int nBottom, MEASUREUNIT nMode)
        {

            return fSetScanRect(m_hReader, nLeft, nTop, nRight, nBottom, (int)nMode);

        }

        /// <summary>
        /// Forwards the UPC-E string to the native converter and returns its string result
        /// directly.
        /// </summary>
        public string ConvertUPCEToEAN13(string sUPCE)
        {
            return fConvertUPCEToEAN13(m_hReader, sUPCE);
        }

    }
}
