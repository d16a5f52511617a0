using System.Runtime.InteropServices;

namespace COMServer
{
    [
        ComVisible(true),
        Guid("58B632BA-291D-42CC-B9F4-A8E917D58E54"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        TypeLibType(0x6F)
    ]
    public interface ICOMVerify : IDispatch, ICustomQueryInterface
    {
        public const int VerifyDispId = 123;

        /// <summary>
        /// GetIDsOfNames in COMVerify hardcodes 123 for Verify, so change both together.
        /// </summary>
        [DispId(VerifyDispId)]
        [return: MarshalAs(UnmanagedType.I4)]
        int Verify(string AIdentifier, int ATimeOut, string AReaderName, int ATypeInquery,
            ref string ADenyReason, ref string AErrorMessage);
    }
}
