using System.Runtime.InteropServices;

namespace COMServer
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("83971152-8ECF-42BA-9E3C-D8FA21399E76")]
    public interface ICOMVerify
    {
        /// <summary>
        /// GetIDsOfNames in COMVerify hardcodes 123 for Verify, so change both together.
        /// </summary>
        [DispId(123)]
        int Verify(string AIdentifier, int? ATimeOut, string AReaderName, int? ATypeInquery,
            ref string ADenyReason, ref string AErrorMessage);
    }
}
