using System.Runtime.InteropServices;

namespace COMServer
{
    [
        ComVisible(true),
        Guid("58B632BA-291D-42CC-B9F4-A8E917D58E54"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        TypeLibType(0x6F)
    ]
    public interface ICOMVerify  : IDispatch, ICustomQueryInterface
    {
        public const int VerifyDispId = 123;

        [return: MarshalAs(UnmanagedType.SysInt)]
        [DispId(VerifyDispId)]
        public int Verify(string AIdentifier, int? ATimeOut, string AReaderName, int? ATypeInquery, ref string ADenyReason, ref string AErrorMessage);
    }
}
