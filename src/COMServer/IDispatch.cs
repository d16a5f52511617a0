namespace COMServer {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security;

    /// <summary>
    /// The IDispatch interface allows run-time access to an object's methods and properties. It was developed to support the automation environment.
    /// </summary>
    [ComImport,
        Guid("00020400-0000-0000-C000-000000000046"),
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDispatch {
        void GetTypeInfoCount(out uint pctinfo);
        void GetTypeInfo(uint iTInfo, int lcid, IntPtr info);
        /// <summary>
        /// SizeParamIndex 2 makes cNames the length of both names and rgDispId, so the caller sizes
        /// rgDispId to match, and each returned id pairs with the name at the same index.
        /// </summary>
        void GetIDsOfNames([In] ref Guid iid, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)] string[] names, uint cNames, int lcid, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 2)] int[] rgDispId);
        /// <summary>
        /// dispIdMember comes from GetIDsOfNames, and wFlags says whether this is a method call or
        /// a property get or put. The result, exception info and bad-argument index are raw
        /// pointers, so the caller owns and marshals that memory.
        /// </summary>
        void Invoke(int dispIdMember, [In] ref Guid riid, int lcid, INVOKEKIND wFlags, [In] ref DISPPARAMS pDispParams, IntPtr result, IntPtr pExcepInfo, IntPtr puArgErr);
    }
}

// Server provider
namespace COMServer.Analytics.AnalyticServer {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;
    using Events;

    /// <summary>
    /// Represents analytic server which provides events from VelviVik analytic server.
    /// </summary>
    public interface IServer {
        Uri Uri { get; }
        Credential Credential { get; }
        /// <summary>
        /// Completes with a flag for whether the connection succeeded, and observes the token while
        /// it waits.
        /// </summary>
        Task<bool> ConnectAsync(CancellationToken cancellationToken);
        event EventHandler Disconnected;
        event EventHandler Connected;
        event EventHandler<PercoEvent> OnEvent;
        void Disconnect();
        Task<TelreRex.Analytics.SDK.PersonData> GetPerson(string personID);
    }

    /// <summary>
    /// Creates instance of analytic server.
    /// </summary>
    public interface IServerFactory {
        IServer CreateServer( ServerMarker marker, Credential credential );
    }

    /// <summary>
    /// This has the same signature as IServerFactory but does not derive from it, so an
    /// implementation of one cannot be passed where the other is expected.
    /// </summary>
    public interface IServerFactoryProvider {
        IServer CreateServer( ServerMarker marker, Credential credential );
    }

    /// <summary>
    /// Provides events subscription and event commands processing.
    /// </summary>
    public interface IServerProvider {
        /// <summary>
        /// Event provider.
        /// </summary>
        IServer Server { get; }
        /// <summary>
        /// Get channel names
        /// </summary>
        List<ChannelBinder> GetChannelBinderSettings();

    }
}
