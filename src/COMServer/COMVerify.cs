/*
 * Exposes a COM object that late-bound clients call to check that the person seen by the camera
 * bound to a card reader matches the identifier that reader read. The constructor wires a server
 * provider, an event pusher and a collection service together. Verify maps the reader name to a
 * channel, waits for a face event on that channel, loads the matching person and compares a number
 * taken from the person's source data with the identifier. Under IDispatch, GetIDsOfNames maps the
 * name Verify to its dispatch id, and GetInterface hands out IDispatch for this object.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using TelreRex.Analytics.SDK;
using COMServer.Analytics.AnalyticServer;
using PercoIntegration.COMServer.Analytics;
using COMServer.Analytics.Events;
using System.Threading.Tasks;
using System.Threading;

namespace COMServer
{
    [ComVisible(true)]
    [Guid("3D81AFC6-F6AD-47DC-8E20-E9E099335A46")]
    [ProgId("DominationVerify")]
    [ClassInterface(ClassInterfaceType.None)]
    public class COMVerify : ICOMVerify, IDispatch, ICustomQueryInterface
    {
        /// <summary>
        /// VARTYPE flag values: 4095 is 0xFFF, the base-type bits, and 20479 is 0x4FFF, which keeps
        /// VT_BYREF and the base type but drops VT_VECTOR and VT_ARRAY.
        /// </summary>
        private const VarEnum VT_BYREF_VARIANT = VarEnum.VT_BYREF | VarEnum.VT_VARIANT;
        private const VarEnum VT_TYPEMASK = (VarEnum)4095;
        private const VarEnum VT_BYREF_TYPEMASK = (VarEnum)20479;
        private IServerProvider ServerProvider { get; set; }
        private IServerFactoryProvider ServerFactoryProvider { get; set; }
        private IEventsPusher EventPusher { get; set; }
        private ICollectEventService CollectEventService { get; set; }
        private IServer Server { get; set; }

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly CancellationToken _ct;

        /// <summary>
        /// Order matters: ServerProvider needs the factory, CollectEventService needs both
        /// ServerProvider and EventPusher, and Server is read only once the provider exists.
        /// </summary>
        public COMVerify()
        {
            _ct = _cts.Token;
            ServerFactoryProvider = new ServerFactoryProvider();
            ServerProvider = new ServerProvider(ServerFactoryProvider);
            EventPusher = new EventPusher();
            CollectEventService = new CollectEventService(ServerProvider, EventPusher);
            Server = ServerProvider.Server;
        }

        ~COMVerify()
        {
        }

        /// <summary>
        /// For IDispatch, Ignore mode builds the interface pointer without calling back into this
        /// method, so it does not recurse. Any other iid returns NotHandled, which leaves it to the
        /// runtime's default lookup.
        /// </summary>
        public CustomQueryInterfaceResult GetInterface(ref Guid iid, out IntPtr ppv)
        {
            ppv = IntPtr.Zero;
            if (typeof(IDispatch).GUID == iid)
            {
                ppv = Marshal.GetComInterfaceForObject(this, typeof(IDispatch), CustomQueryInterfaceMode.Ignore);
                return CustomQueryInterfaceResult.Handled;
            }
            return CustomQueryInterfaceResult.NotHandled;
        }

        /// <summary>
        /// Запрос подтверждения метки
        /// </summary>
        /// <param name="AIdentifier">Данные из считывателя</param>
        /// <param name="ATimeOut">Время, в течении которого ожидается подтверждение личности</param>
        /// <param name="AReaderName">Имя считывателя</param>
        /// <param name="ATypeInquery">Тип запроса (НЕ ИСПОЛЬЗУЕТСЯ)</param>
        /// <param name="ADenyReason">Причина запрета прохода</param>
        /// <param name="AErrorMessage">Ошибка (текст сообщения об ошибке и код возврата не равный 0)</param>
        /// <returns>0 - запрос обработан (причина запрета передаётся в ADenyReason), 1 - ошибка во время выполнения</returns>
        public int Verify(
             string AIdentifier,
             int ATimeOut,
             string AReaderName,
             int ATypeInquery,
             ref string ADenyReason,
             ref string AErrorMessage)
        {
            // GetAwaiter().GetResult() blocks the COM call until the async steps finish and
            // rethrows their original exception rather than an AggregateException, so ex.Message
            // below is the underlying error.
            try
            {
                // The match on reader name is exact and case-sensitive. If several bindings share
                // a name, the first one wins.
                var channelID = ServerProvider
                    .GetChannelBinderSettings()
                    .FirstOrDefault(x => x.ReaderName == AReaderName)?.ChannelIndex;

                if (!channelID.HasValue)
                {
                    ADenyReason = "Данный считыватель не привязан к камере";
                    return 0;
                }

                var @event = SubscriptionEvents(ATimeOut, channelID).GetAwaiter().GetResult();
                if (@event == null)
                {
                    ADenyReason = "Лицо не обнаружено";
                    return 0;
                }

                PersonData person = Server.GetPerson(@event.PersonID).GetAwaiter().GetResult();
                if (person.ClassSource == null)
                {
                    ADenyReason = "Персона не привязана к Perco";
                    return 0;
                }

                // A match leaves ADenyReason as the caller passed it, and both outcomes return 0.
                if (Parse(person) != AIdentifier)
                {
                    ADenyReason = "Личность не подтверждена";
                    return 0;
                }
                return 0;
            }
            catch (Exception ex)
            {
                AErrorMessage = ex.Message;
                return 1;
            }
        }

        /// <summary>
        /// Reads four bytes at offset 4 in machine byte order. On a little-endian machine the bytes
        /// 39 30 00 00 give 12345, which becomes "12345". Source data shorter than 8 bytes throws,
        /// and Verify turns that into 1.
        /// </summary>
        private static string Parse(PersonData person)
        {
            return BitConverter.ToInt32(person.ClassSource.SourceData, 4).ToString();
        }

        private async Task<PercoEvent> SubscriptionEvents(int? aTimeOut, int? channelID)
        {
            // The wait is the timeout minus two seconds but never less than two. 10 gives 8, and
            // 1, 2 or null all give 2.
            var delay = Convert.ToDouble(aTimeOut > 2 ? aTimeOut - 2 : 2);
            return await EventPusher.Observe(channelID, TimeSpan.FromSeconds(delay), _ct).ConfigureAwait(false);
        }

        public void GetTypeInfoCount(out uint Count) 
        { 
            Count = 0;
        }

        public void GetTypeInfo(uint iTInfo, int lcid, IntPtr typeInfo)
        {
        }

        public void GetIDsOfNames(ref Guid iid, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)] string[] names, uint cNames, int lcid, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 2)] int[] rgDispId)
        {
            // Only the first name is checked, case-sensitively. For any other name rgDispId is
            // left unchanged.
            if (names[0] == nameof(Verify))
            {
                rgDispId[0] = ICOMVerify.VerifyDispId;
            }
        }

        /// <summary>
        /// IDispatch passes arguments in reverse order, so span[0] holds the last parameter
        /// (AErrorMessage) and span[1] the one before it (ADenyReason).
        /// </summary>
        private unsafe void UpdateParameters(ref DISPPARAMS pDispParams, string aDenyReason, string aErrorMessage)
        {
            var span = new Span<Variant>(pDispParams.rgvarg.ToPointer(), pDispParams.cArgs);
            GetVariant(ref span[0]).CopyFromIndirect(aErrorMessage);
            GetVariant(ref span[1]).CopyFromIndirect(aDenyReason);
        }

        /// <summary>
        /// For a VT_BYREF|VT_VARIANT argument, this returns the variant it points to only if that
        /// variant is itself by-ref to a variant, with array and vector bits ignored. Otherwise it
        /// returns the argument itself.
        /// </summary>
        private static unsafe ref Variant GetVariant(ref Variant pSrc)
        {
            if (pSrc.VariantType == VT_BYREF_VARIANT)
            {
                var span = new Span<Variant>(pSrc.AsByRefVariant.ToPointer(), 1);
                if ((span[0].VariantType & VT_BYREF_TYPEMASK) == VT_BYREF_VARIANT)
                    return ref span[0];
            }

            return ref pSrc;
        }
    }
}
