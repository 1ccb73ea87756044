// Stand-in for the PDFiumCore package (the PDFium renderer's .NET binding), which no registry
// here serves. It has only the members the program calls, with no renderer behind them: a
// document can be neither opened nor created, so every caller takes its own "cannot open / cannot
// write PDF" path. The web project compiles this file in place of the package.
using System;

namespace PDFiumCore;

public sealed class FpdfDocumentT { private FpdfDocumentT() { } }
public sealed class FpdfPageT { private FpdfPageT() { } }
public sealed class FpdfBitmapT { private FpdfBitmapT() { } }
public sealed class FpdfPageobjectT { private FpdfPageobjectT() { } }

public enum FPDFBitmapFormat
{
    FPDFBitmap_Unknown = 0,
    FPDFBitmap_Gray = 1,
    FPDFBitmap_BGR = 2,
    FPDFBitmap_BGRx = 3,
    FPDFBitmap_BGRA = 4
}

public static class Delegates
{
    public unsafe delegate int Func_int___IntPtr_ulong_bytePtr_ulong(IntPtr param, ulong position, byte* buffer, ulong size);
    public delegate int Func_int___IntPtr___IntPtr_ulong(IntPtr self, IntPtr data, ulong size);
}

/// <summary>The reader PDFium would call for the bytes of a file.</summary>
public sealed class FPDF_FILEACCESS : IDisposable
{
    public ulong MFileLen { get; set; }
    public Delegates.Func_int___IntPtr_ulong_bytePtr_ulong? MGetBlock { get; set; }
    public void Dispose() { }
}

/// <summary>The writer PDFium would call with the blocks of a saved document.</summary>
public sealed class FPDF_FILEWRITE_ : IDisposable
{
    public int Version { get; set; }
    public Delegates.Func_int___IntPtr___IntPtr_ulong? WriteBlock { get; set; }
    public void Dispose() { }
}

public static class fpdfview
{
    public static void FPDF_InitLibrary() { }
    public static FpdfDocumentT? FPDF_LoadMemDocument(IntPtr data, int size, string? password) => null;
    public static void FPDF_CloseDocument(FpdfDocumentT? document) { }
    public static int FPDF_GetPageCount(FpdfDocumentT document) => 0;
    public static int FPDF_GetPageSizeByIndex(FpdfDocumentT document, int index, ref double width, ref double height) => 0;
    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int index) => null;
    public static void FPDF_ClosePage(FpdfPageT? page) { }
    public static FpdfBitmapT? FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride) => null;
    public static void FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color) { }
    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags) { }
    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => 0;
    public static IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => IntPtr.Zero;
    public static void FPDFBitmapDestroy(FpdfBitmapT? bitmap) { }
}

public static class fpdf_edit
{
    public static FpdfDocumentT? FPDF_CreateNewDocument() => null;
    public static FpdfPageT? FPDFPageNew(FpdfDocumentT document, int pageIndex, double width, double height) => null;
    public static FpdfPageobjectT? FPDFPageObjNewImageObj(FpdfDocumentT document) => null;
    public static int FPDFImageObjLoadJpegFileInline(FpdfPageT[]? pages, int count, FpdfPageobjectT imageObject, FPDF_FILEACCESS fileAccess) => 0;
    public static int FPDFImageObjSetMatrix(FpdfPageobjectT imageObject, double a, double b, double c, double d, double e, double f) => 0;
    public static int FPDFPageInsertObject(FpdfPageT page, FpdfPageobjectT pageObject) => 0;
    public static int FPDFPageGenerateContent(FpdfPageT page) => 0;
    public static void FPDFPageObjDestroy(FpdfPageobjectT pageObject) { }
}

public static class fpdf_save
{
    public static int FPDF_SaveAsCopy(FpdfDocumentT document, FPDF_FILEWRITE_ fileWrite, uint flags) => 0;
}
