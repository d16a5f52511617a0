/*
 * Provides a late-bound COM object that checks whether the person seen on a reader's camera
 * channel matches a given identifier. Verify maps the reader name to a channel index and waits
 * through EventPusher for the next event on that channel. It then fetches the person that event
 * names from the server and compares a number decoded from that person's source data with the
 * identifier. IDispatch is implemented by hand: GetIDsOfNames and Invoke route only Verify and
 * pass the deny reason and error message back through the caller's variant slots.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using COMServer.Analytics.AnalyticServer;
using COMServer.Analytics.Events;

using TelreRex.Analytics.SDK;

namespace COMServer
{
    [ComVisible(true)]
    [Guid("3D81AFC6-F6AD-47DC-8E20-E9E099335A46")]
    [ProgId("DominationVerify")]
    [ClassInterface(ClassInterfaceType.None)]
    public class COMVerify : ICOMVerify, IDispatch, ICustomQueryInterface
    {
        private IServerProvider ServerProvider { get; set; }
        private IServerFactoryProvider ServerFactoryProvider { get; set; }

        private IEventsPusher EventPusher { get; set; }
        private ICollectEventService CollectEventService { get; set; }

        private COMServer.Analytics.AnalyticServer.IServer Server { get; set; }

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly CancellationToken _ct;

        /// <summary>
        /// CollectEventService subscribes to the server in its own constructor, so events reach
        /// EventPusher from the moment this object exists. Server is cached here and used later for
        /// person lookups.
        /// </summary>
        public COMVerify()
        {
            _ct = _cts.Token;
            ServerFactoryProvider = new ServerFactoryProvider();
            ServerProvider = new ServerProvider(ServerFactoryProvider);
            EventPusher = new EventPusher();
            CollectEventService = new CollectEventService(ServerProvider, EventPusher);
            this.Server = this.ServerProvider.Server;
        }

        ~COMVerify()
        {
        }

        public CustomQueryInterfaceResult GetInterface(ref Guid iid, out IntPtr ppv)
        {
            ppv = IntPtr.Zero;
            // CustomQueryInterfaceMode.Ignore makes the runtime build the IDispatch pointer
            // without calling GetInterface again, which would otherwise recurse.
            if (typeof(IDispatch).GUID == iid)
            {
                ppv = Marshal.GetComInterfaceForObject(this, typeof(IDispatch), CustomQueryInterfaceMode.Ignore);
                return CustomQueryInterfaceResult.Handled;
            }
            return CustomQueryInterfaceResult.NotHandled;
        }

        public int Verify(
            string? AIdentifier,
            int ATimeOut,
            string? AReaderName,
            int ATypeInquery,
            ref string ADenyReason,
            ref string AErrorMessage
            )
        {
            // The return value is 0 for every outcome handled here, including a denial; 1 means
            // only that an exception was caught, with its message in AErrorMessage. A passed check
            // shows only as ADenyReason left as it was passed in.
            try
            {                
                // FirstOrDefault takes the first binding whose ReaderName equals AReaderName; if
                // there is none, the null index ends the check with a denial, not an error.
                var channelIndex = ServerProvider.GetChannelBinderSettings().FirstOrDefault(x => x.ReaderName == AReaderName)?.ChannelIndex;
                if (channelIndex == null)
                {
                    ADenyReason = "Данный считыватель не привязан к камере";
                    return 0;
                }

                var ev = this.SubscriptionEvents(ATimeOut, channelIndex).GetAwaiter().GetResult();
                if (ev == null)
                {
                    ADenyReason = "Лицо не обнаружено";
                    return 0;
                }

                var person = this.Server.GetPerson(ev.PersonID).GetAwaiter().GetResult();
                if (person.ClassSource == null)
                {
                    ADenyReason = "Персона не привязана к Perco";
                    return 0;
                }

                // The comparison is on decimal text, so the identifier must match its exact
                // formatting, for example "1234" and not "01234".
                if (Parse(person)!= AIdentifier)
                    ADenyReason = "Личность не подтверждена";

                return 0;
            }
            catch (Exception ex)
            {
                AErrorMessage = ex.Message;
                return 1;
            }
        }

        /// <summary>
        /// Reads the four bytes at offsets 4 to 7 of SourceData as an Int32 in machine byte order.
        /// If there are fewer than 8 bytes, BitConverter throws, and Verify turns that into return
        /// value 1.
        /// </summary>
        private static string Parse(PersonData person)
        {
            return BitConverter.ToInt32(person.ClassSource.SourceData, 4).ToString();
        }

        private async Task<PercoEvent?> SubscriptionEvents(int? aTimeOut, int? channelID)
        {
            // The caller's timeout is shortened by 2 seconds: 10 gives 8 and 3 gives 1, while 2 or
            // less, or null (the comparison is then false), gives 2. Observe therefore always gets
            // a positive timeout.
            var timeOut = Convert.ToDouble(aTimeOut > 2 ? aTimeOut - 2 : 2);
            return await this.EventPusher
                             .Observe(channelID, TimeSpan.FromSeconds(timeOut), _ct)
                             .ConfigureAwait(false);
        }

        #region IDispatch

        public void GetTypeInfoCount(out uint Count) { Count = 0; }
        public void GetTypeInfo(uint iTInfo, int lcid, IntPtr typeInfo) { }

        public void GetIDsOfNames(
            ref Guid iid,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)] string[] names,
            uint cNames, int lcid,
            [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 2)] int[] rgDispId)
        {
            // Only the first name is examined and only "Verify" gets an ID; any other name leaves
            // rgDispId as the caller supplied it.
            if (names[0] == "Verify")
                rgDispId[0] = ICOMVerify.VerifyDispId;
        }

        public void Invoke(int dispIdMember,
            ref Guid riid,
            int lcid,
            System.Runtime.InteropServices.ComTypes.INVOKEKIND wFlags,
            ref System.Runtime.InteropServices.ComTypes.DISPPARAMS pDispParams,
            IntPtr pVarResult,
            IntPtr pExcepInfo,
            IntPtr puArgErr)
        {
            if (dispIdMember != ICOMVerify.VerifyDispId)
                return;

            // DISPPARAMS stores arguments in reverse order, so index 5 is the first Verify
            // argument and index 0 the last. Fewer than six arguments throws out of Invoke,
            // outside Verify's catch.
            var parameters = Marshal.GetObjectsForNativeVariants(pDispParams.rgvarg, pDispParams.cArgs);

            var denyReason = parameters[1]?.ToString();
            var errorMessage = parameters[0]?.ToString();

            // "as int?" yields null for a variant that is not a boxed int, such as a short or
            // double; such a value is passed as 0, so the timeout falls back to 2 s.
            var result = this.Verify(
                           parameters[5]?.ToString(),
                           parameters[4] as int? ?? 0,
                           parameters[3]?.ToString(),
                           parameters[2] as int? ?? 0,
                           ref denyReason!,
                           ref errorMessage!);

            UpdateParameters(ref pDispParams, denyReason, errorMessage);

            if (pVarResult != IntPtr.Zero)
                Marshal.GetNativeVariantForObject(result, pVarResult);
        }

        const VarEnum VT_BYREF_VARIANT = VarEnum.VT_BYREF | VarEnum.VT_VARIANT;
        const VarEnum VT_TYPEMASK = (VarEnum)0xFFF;
        const VarEnum VT_BYREF_TYPEMASK = (VarEnum)0x4FFF;

        /// <summary>
        /// At least two argument slots are required. Slot 0 is AErrorMessage and slot 1 is
        /// ADenyReason, following the reversed order, and each slot is resolved through GetVariant
        /// before its string is copied in.
        /// </summary>
        private unsafe void UpdateParameters(ref System.Runtime.InteropServices.ComTypes.DISPPARAMS pDispParams, string aDenyReason, string aErrorMessage)
        {
            var cArgs = pDispParams.cArgs;
            var rgvarg = new Span<PercoIntegration.COMServer.Analytics.Variant>(pDispParams.rgvarg.ToPointer(), cArgs);

            GetVariant(ref rgvarg[0])!.CopyFromIndirect(aErrorMessage);
            GetVariant(ref rgvarg[1])!.CopyFromIndirect(aDenyReason);
        }

        /// <summary>
        /// Provides access to underlying variant (unwraps nested byref variants)
        /// </summary>
        private static unsafe ref PercoIntegration.COMServer.Analytics.Variant GetVariant(ref PercoIntegration.COMServer.Analytics.Variant pSrc)
        {
            // Only a VT_BYREF|VT_VARIANT slot is followed, and only one level. The pointed-to
            // variant is returned only if it is also a byref variant after masking with 0x4FFF;
            // otherwise the slot itself is returned.
            if (pSrc.VariantType == VT_BYREF_VARIANT)
            {
                var variants = new Span<PercoIntegration.COMServer.Analytics.Variant>(pSrc.AsByRefVariant.ToPointer(), 1);
                if ((variants[0].VariantType & VT_BYREF_TYPEMASK) == VT_BYREF_VARIANT)
                    return ref variants[0];
            }

            return ref pSrc;
        }

        #endregion
    }
}
