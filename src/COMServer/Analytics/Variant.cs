using System;
using System.Runtime.InteropServices;

namespace PercoIntegration.COMServer.Analytics
{
    /// <summary>
    /// A native VARIANT as it lies in DISPPARAMS.rgvarg: the type, three reserved words and the
    /// value, two pointers wide.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Variant
    {
        private ushort _vt;
        private ushort _reserved1;
        private ushort _reserved2;
        private ushort _reserved3;
        private IntPtr _value;
        private IntPtr _record;

        public VarEnum VariantType => (VarEnum)_vt;

        /// <summary>
        /// The variant that a VT_BYREF | VT_VARIANT one points at.
        /// </summary>
        public IntPtr AsByRefVariant => _value;

        /// <summary>
        /// Writes the string where a by-reference variant points: into the BSTR of VT_BYREF |
        /// VT_BSTR, or as a BSTR into the variant of VT_BYREF | VT_VARIANT. The old string is freed.
        /// </summary>
        public unsafe void CopyFromIndirect(string value)
        {
            switch (VariantType)
            {
                case VarEnum.VT_BYREF | VarEnum.VT_BSTR:
                    Marshal.FreeBSTR(*(IntPtr*)_value);
                    *(IntPtr*)_value = Marshal.StringToBSTR(value);
                    break;
                case VarEnum.VT_BYREF | VarEnum.VT_VARIANT:
                    var target = (Variant*)_value;
                    if (target->VariantType == VarEnum.VT_BSTR)
                        Marshal.FreeBSTR(target->_value);
                    target->_vt = (ushort)VarEnum.VT_BSTR;
                    target->_value = Marshal.StringToBSTR(value);
                    break;
            }
        }
    }
}
