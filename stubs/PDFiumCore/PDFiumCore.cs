// Binds the PDFiumCore names that the program calls to the native PDFium library itself (libpdfium
// of the bblanchon.PDFium.Linux package, pdfium.dll of bblanchon.PDFium.Win32; the web project
// references both, so the library of every runtime lands beside the program under
// runtimes/<rid>/native). It stands in for the PDFiumCore package (PDFium's .NET binding), which
// no registry here serves: each member is a P/Invoke of the PDFium function of the same name, and
// only the members the program calls are here. The web project compiles this file in place of the
// package.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PDFiumCore;

public sealed class FpdfDocumentT
{
    internal readonly IntPtr Handle;
    private FpdfDocumentT(IntPtr handle) => Handle = handle;
    internal static FpdfDocumentT? Of(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public sealed class FpdfPageT
{
    internal readonly IntPtr Handle;
    private FpdfPageT(IntPtr handle) => Handle = handle;
    internal static FpdfPageT? Of(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public sealed class FpdfBitmapT
{
    internal readonly IntPtr Handle;
    private FpdfBitmapT(IntPtr handle) => Handle = handle;
    internal static FpdfBitmapT? Of(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public sealed class FpdfPageobjectT
{
    internal readonly IntPtr Handle;
    private FpdfPageobjectT(IntPtr handle) => Handle = handle;
    internal static FpdfPageobjectT? Of(IntPtr handle) => handle == IntPtr.Zero ? null : new(handle);
}

public enum FPDFBitmapFormat
{
    FPDFBitmap_BGRx = 3
}

public static class Delegates
{
    public unsafe delegate int Func_int___IntPtr_ulong_bytePtr_ulong(IntPtr param, ulong position, byte* buffer, ulong size);
    public delegate int Func_int___IntPtr___IntPtr_ulong(IntPtr self, IntPtr data, ulong size);
}

/// <summary>The reader PDFium calls for the bytes of a file (PDFium's FPDF_FILEACCESS).</summary>
public sealed unsafe class FPDF_FILEACCESS : IDisposable
{
    private struct Native { public CULong FileLen; public IntPtr GetBlock; public IntPtr Param; }
    private IntPtr _native;
    private GCHandle _self;

    public ulong MFileLen { get; set; }
    public Delegates.Func_int___IntPtr_ulong_bytePtr_ulong? MGetBlock { get; set; }

    internal IntPtr ToNative()
    {
        if (_native == IntPtr.Zero) { _self = GCHandle.Alloc(this); _native = Marshal.AllocHGlobal(sizeof(Native)); }
        *(Native*)_native = new Native
        {
            FileLen = new CULong((nuint)MFileLen),
            GetBlock = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, CULong, byte*, CULong, int>)&GetBlock,
            Param = GCHandle.ToIntPtr(_self)
        };
        return _native;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int GetBlock(IntPtr param, CULong position, byte* buffer, CULong size)
    {
        // An exception must not cross into PDFium: a failed read is reported as 0.
        try { return ((FPDF_FILEACCESS)GCHandle.FromIntPtr(param).Target!).MGetBlock?.Invoke(param, position.Value, buffer, size.Value) ?? 0; }
        catch { return 0; }
    }

    public void Dispose()
    {
        if (_native == IntPtr.Zero) return;
        Marshal.FreeHGlobal(_native);
        _self.Free();
        _native = IntPtr.Zero;
    }
}

/// <summary>The writer PDFium calls with the blocks of a saved document (PDFium's FPDF_FILEWRITE).</summary>
public sealed unsafe class FPDF_FILEWRITE_ : IDisposable
{
    // PDFium's struct is version and WriteBlock; Self after them finds this object again.
    private struct Native { public int Version; public IntPtr WriteBlock; public IntPtr Self; }
    private IntPtr _native;
    private GCHandle _self;

    public int Version { get; set; }
    public Delegates.Func_int___IntPtr___IntPtr_ulong? WriteBlock { get; set; }

    internal IntPtr ToNative()
    {
        if (_native == IntPtr.Zero) { _self = GCHandle.Alloc(this); _native = Marshal.AllocHGlobal(sizeof(Native)); }
        *(Native*)_native = new Native
        {
            Version = Version,
            WriteBlock = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, CULong, int>)&Write,
            Self = GCHandle.ToIntPtr(_self)
        };
        return _native;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int Write(IntPtr self, IntPtr data, CULong size)
    {
        try { return ((FPDF_FILEWRITE_)GCHandle.FromIntPtr(((Native*)self)->Self).Target!).WriteBlock?.Invoke(self, data, size.Value) ?? 0; }
        catch { return 0; }
    }

    public void Dispose()
    {
        if (_native == IntPtr.Zero) return;
        Marshal.FreeHGlobal(_native);
        _self.Free();
        _native = IntPtr.Zero;
    }
}

public static class fpdfview
{
    private const string Pdfium = "pdfium";

    [DllImport(Pdfium, EntryPoint = "FPDF_InitLibrary")]
    public static extern void FPDF_InitLibrary();

    [DllImport(Pdfium, EntryPoint = "FPDF_LoadMemDocument")]
    private static extern IntPtr LoadMemDocument(IntPtr data, int size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    public static FpdfDocumentT? FPDF_LoadMemDocument(IntPtr data, int size, string? password) =>
        FpdfDocumentT.Of(LoadMemDocument(data, size, password));

    [DllImport(Pdfium, EntryPoint = "FPDF_CloseDocument")]
    private static extern void CloseDocument(IntPtr document);
    public static void FPDF_CloseDocument(FpdfDocumentT? document) => CloseDocument(document?.Handle ?? IntPtr.Zero);

    [DllImport(Pdfium, EntryPoint = "FPDF_GetPageCount")]
    private static extern int GetPageCount(IntPtr document);
    public static int FPDF_GetPageCount(FpdfDocumentT document) => GetPageCount(document.Handle);

    [DllImport(Pdfium, EntryPoint = "FPDF_GetPageSizeByIndex")]
    private static extern int GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
    public static int FPDF_GetPageSizeByIndex(FpdfDocumentT document, int index, ref double width, ref double height) =>
        GetPageSizeByIndex(document.Handle, index, out width, out height);

    [DllImport(Pdfium, EntryPoint = "FPDF_LoadPage")]
    private static extern IntPtr LoadPage(IntPtr document, int index);
    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int index) => FpdfPageT.Of(LoadPage(document.Handle, index));

    [DllImport(Pdfium, EntryPoint = "FPDF_ClosePage")]
    private static extern void ClosePage(IntPtr page);
    public static void FPDF_ClosePage(FpdfPageT? page) => ClosePage(page?.Handle ?? IntPtr.Zero);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_CreateEx")]
    private static extern IntPtr BitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride);
    public static FpdfBitmapT? FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride) =>
        FpdfBitmapT.Of(BitmapCreateEx(width, height, format, firstScan, stride));

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_FillRect")]
    private static extern int BitmapFillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color) =>
        BitmapFillRect(bitmap.Handle, left, top, width, height, color);

    [DllImport(Pdfium, EntryPoint = "FPDF_RenderPageBitmap")]
    private static extern void RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags) =>
        RenderPageBitmap(bitmap.Handle, page.Handle, startX, startY, sizeX, sizeY, rotate, flags);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_GetStride")]
    private static extern int BitmapGetStride(IntPtr bitmap);
    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => BitmapGetStride(bitmap.Handle);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_GetBuffer")]
    private static extern IntPtr BitmapGetBuffer(IntPtr bitmap);
    public static IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => BitmapGetBuffer(bitmap.Handle);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_Destroy")]
    private static extern void BitmapDestroy(IntPtr bitmap);
    public static void FPDFBitmapDestroy(FpdfBitmapT? bitmap) => BitmapDestroy(bitmap?.Handle ?? IntPtr.Zero);
}

public static class fpdf_edit
{
    private const string Pdfium = "pdfium";

    [DllImport(Pdfium, EntryPoint = "FPDF_CreateNewDocument")]
    private static extern IntPtr CreateNewDocument();
    public static FpdfDocumentT? FPDF_CreateNewDocument() => FpdfDocumentT.Of(CreateNewDocument());

    [DllImport(Pdfium, EntryPoint = "FPDFPage_New")]
    private static extern IntPtr PageNew(IntPtr document, int pageIndex, double width, double height);
    public static FpdfPageT? FPDFPageNew(FpdfDocumentT document, int pageIndex, double width, double height) =>
        FpdfPageT.Of(PageNew(document.Handle, pageIndex, width, height));

    [DllImport(Pdfium, EntryPoint = "FPDFPageObj_NewImageObj")]
    private static extern IntPtr PageObjNewImageObj(IntPtr document);
    public static FpdfPageobjectT? FPDFPageObjNewImageObj(FpdfDocumentT document) =>
        FpdfPageobjectT.Of(PageObjNewImageObj(document.Handle));

    [DllImport(Pdfium, EntryPoint = "FPDFImageObj_LoadJpegFileInline")]
    private static extern int ImageObjLoadJpegFileInline(IntPtr[]? pages, int count, IntPtr imageObject, IntPtr fileAccess);
    public static int FPDFImageObjLoadJpegFileInline(FpdfPageT[]? pages, int count, FpdfPageobjectT imageObject, FPDF_FILEACCESS fileAccess) =>
        ImageObjLoadJpegFileInline(pages is null ? null : Array.ConvertAll(pages, page => page.Handle), count,
            imageObject.Handle, fileAccess.ToNative());

    [DllImport(Pdfium, EntryPoint = "FPDFImageObj_SetMatrix")]
    private static extern int ImageObjSetMatrix(IntPtr imageObject, double a, double b, double c, double d, double e, double f);
    public static int FPDFImageObjSetMatrix(FpdfPageobjectT imageObject, double a, double b, double c, double d, double e, double f) =>
        ImageObjSetMatrix(imageObject.Handle, a, b, c, d, e, f);

    [DllImport(Pdfium, EntryPoint = "FPDFPage_InsertObject")]
    private static extern int PageInsertObject(IntPtr page, IntPtr pageObject);
    public static int FPDFPageInsertObject(FpdfPageT page, FpdfPageobjectT pageObject) => PageInsertObject(page.Handle, pageObject.Handle);

    [DllImport(Pdfium, EntryPoint = "FPDFPage_GenerateContent")]
    private static extern int PageGenerateContent(IntPtr page);
    public static int FPDFPageGenerateContent(FpdfPageT page) => PageGenerateContent(page.Handle);

    [DllImport(Pdfium, EntryPoint = "FPDFPageObj_Destroy")]
    private static extern void PageObjDestroy(IntPtr pageObject);
    public static void FPDFPageObjDestroy(FpdfPageobjectT pageObject) => PageObjDestroy(pageObject.Handle);
}

public static class fpdf_save
{
    private const string Pdfium = "pdfium";

    [DllImport(Pdfium, EntryPoint = "FPDF_SaveAsCopy")]
    private static extern int SaveAsCopy(IntPtr document, IntPtr fileWrite, uint flags);
    public static int FPDF_SaveAsCopy(FpdfDocumentT document, FPDF_FILEWRITE_ fileWrite, uint flags) =>
        SaveAsCopy(document.Handle, fileWrite.ToNative(), flags);
}
