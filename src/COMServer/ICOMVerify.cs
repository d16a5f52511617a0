/*
 * Declares the COM interface for the verify object, with Verify bound to a fixed dispatch id so
 * late-bound calls can reach it by number.
 */
using System.Runtime.InteropServices;

namespace COMServer
{
    [
        ComVisible(true),
        Guid("58B632BA-291D-42CC-B9F4-A8E917D58E54"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        TypeLibType(TypeLibTypeFlags.FAppObject | TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FLicensed |
                    TypeLibTypeFlags.FPreDeclId | TypeLibTypeFlags.FControl | TypeLibTypeFlags.FDual)
    ]
    public interface ICOMVerify : IDispatch, ICustomQueryInterface
    {
        /// <summary>
        /// The DispId attribute on Verify and GetIDsOfNames in COMVerify both use this constant, so
        /// changing it here changes the id that clients get back.
        /// </summary>
        public const int VerifyDispId = 123;

        /// <summary>
        /// GetIDsOfNames in COMVerify answers this id for Verify, and Invoke dispatches on it.
        /// </summary>
        [DispId(VerifyDispId)]
        [return: MarshalAs(UnmanagedType.I4)]
        int Verify(string AIdentifier, int ATimeOut, string AReaderName, int ATypeInquery,
            ref string ADenyReason, ref string AErrorMessage);
    }
}
