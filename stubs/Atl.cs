// Stand-in for ATL's CString, the COM string and variant calls of OLE Automation, and the
// compiler's COM support (_bstr_t, _variant_t, _com_error). A CString is one word pointing to a
// zero-terminated UTF-16 buffer; a BSTR has its byte length in the four bytes before the text.
using System;

namespace ATL
{
    internal struct CStringT { }
    internal struct CSimpleStringT { }
    internal struct CComBSTR { }
    internal struct COleDateTime { }
}

internal struct _bstr_t
{
    internal struct Data_t { }
}

internal struct _variant_t { }
internal struct tagVARIANT { }

internal class _com_error : Exception
{
    internal _com_error(int hr) : base($"COM error 0x{hr:X8}.") { HResult = hr; }
}

internal static unsafe partial class Module1
{
    private static readonly char* emptyString = (char*)@new(2);

    internal static char* StringGetString(ATL.CSimpleStringT* self) => *(char**)self != null ? *(char**)self : emptyString;

    internal static char* StringToPointer(ATL.CSimpleStringT* self) => StringGetString(self);

    internal static int StringCompare(ATL.CStringT* self, char* psz) => string.CompareOrdinal(new string(StringGetString((ATL.CSimpleStringT*)self)), new string(psz));

    internal static void StringAssign(ATL.CStringT* self, char* psz)
    {
        var length = psz == null ? 0 : new string(psz).Length;
        var text = (char*)@new((uint)(length + 1) * 2);
        Buffer.MemoryCopy(psz, text, length * 2, length * 2);
        StringDestruct(self);
        *(char**)self = text;
    }

    internal static void StringDestruct(ATL.CStringT* self)
    {
        delete(*(char**)self);
        *(char**)self = null;
    }

    internal static void StringCopyConstruct(ATL.CStringT* self, ATL.CStringT* source)
    {
        *(char**)self = null;
        StringAssign(self, StringGetString((ATL.CSimpleStringT*)source));
    }

    internal static char* SysAllocString(char* psz)
    {
        if (psz == null)
        {
            return null;
        }
        var length = new string(psz).Length;
        var memory = (byte*)@new((uint)(4 + (length + 1) * 2));
        *(int*)memory = length * 2;
        Buffer.MemoryCopy(psz, memory + 4, length * 2, length * 2);
        return (char*)(memory + 4);
    }

    internal static void SysFreeString(char* bstr)
    {
        if (bstr != null)
        {
            delete((byte*)bstr - 4);
        }
    }

    internal static void SysFreeString(int bstr) => SysFreeString((char*)bstr);

    // A variant: its type in the first two bytes, a BSTR (type 8) at +8; 16 bytes in all.
    internal static void VariantInit(tagVARIANT* pvarg)
    {
        *(short*)pvarg = 0;
    }

    internal static int VariantClear(tagVARIANT* pvarg)
    {
        if (*(short*)pvarg == 8)
        {
            SysFreeString(*(char**)((nint)pvarg + 8));
        }
        ZeroBytes(pvarg, 16);
        return 0;
    }

    internal static int VariantCopy(tagVARIANT* pvargDest, tagVARIANT* pvargSrc)
    {
        if (pvargDest == null || pvargSrc == null)
        {
            return -2147024809;
        }
        VariantClear(pvargDest);
        Buffer.MemoryCopy(pvargSrc, pvargDest, 16, 16);
        if (*(short*)pvargSrc == 8)
        {
            *(char**)((nint)pvargDest + 8) = SysAllocString(*(char**)((nint)pvargSrc + 8));
        }
        return 0;
    }

    internal static void _com_issue_error(int hr) => throw new _com_error(hr);

    /// <summary>Converts a narrow string of the system code page to a new BSTR.</summary>
    internal static char* ConvertStringToBSTR(sbyte* pSrc)
    {
        if (pSrc == null)
        {
            return null;
        }
        fixed (char* text = new string(pSrc))
        {
            return SysAllocString(text);
        }
    }

    internal static void DeleteNarrowString(sbyte* p) => delete(p);

    /// <summary>Builds the data of a _bstr_t that holds the texts of two others, one after the other.</summary>
    internal static _bstr_t.Data_t* BstrDataConstruct(_bstr_t.Data_t* self, _bstr_t* s1, _bstr_t* s2)
    {
        var joined = BstrText(s1) + BstrText(s2);
        fixed (char* text = joined)
        {
            *(char**)self = SysAllocString(text);
        }
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 1;
        return self;
    }

    private static string BstrText(_bstr_t* s)
    {
        var data = *(_bstr_t.Data_t**)s;
        return data == null || *(char**)data == null ? "" : new string(*(char**)data);
    }
}
