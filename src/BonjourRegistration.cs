using System;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;

namespace LinkTV
{
    internal sealed class BonjourRegistration : IDisposable
    {
        /// <summary>
        /// Register and BeginDeregister treat this return status as "accepted, the completion
        /// callback will follow"; any other status makes them call Release at once, because no
        /// callback will come to do it.
        /// </summary>
        private const uint RequestPending = 9506;
        private RegisterRequest request;
        /// <summary>
        /// Keeps this object reachable while native code holds request.Context, and lets the static
        /// callbacks map that pointer back to the object; Release frees it.
        /// </summary>
        private GCHandle context;
        private bool registered;
        /// <summary>
        /// Lets OnRegistered start deregistration when Dispose ran while registration was still
        /// pending.
        /// </summary>
        private bool disposed;

        [StructLayout(LayoutKind.Sequential)]
        private struct RegisterRequest
        {
            public uint Version;
            public uint InterfaceIndex;
            public IntPtr Instance;
            public IntPtr Completion;
            public IntPtr Context;
            public IntPtr Credentials;
            public int UnicastEnabled;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void CompleteCallback(uint status, IntPtr context, IntPtr instance);
        /// <summary>
        /// Static delegate fields keep the delegates alive, so the function pointers passed to
        /// native code stay valid.
        /// </summary>
        private static readonly CompleteCallback RegisterCallback = OnRegistered;
        private static readonly CompleteCallback DeregisterCallback = OnDeregistered;

        [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DnsServiceConstructInstance(string service, string hostname,
            ref uint ipv4, IntPtr ipv6, ushort port, ushort priority, ushort weight,
            uint properties, IntPtr keys, IntPtr values);

        [DllImport("dnsapi.dll")]
        private static extern uint DnsServiceRegister(ref RegisterRequest request, IntPtr parentCancel);

        [DllImport("dnsapi.dll")]
        private static extern uint DnsServiceDeRegister(ref RegisterRequest request, IntPtr parentCancel);

        [DllImport("dnsapi.dll")]
        private static extern void DnsServiceFreeInstance(IntPtr instance);

        private readonly object gate = new object();

        private BonjourRegistration(IntPtr instance, uint interfaceIndex)
        {
            // Completion starts as the register callback; BeginDeregister points it at the
            // deregister callback before reusing the same request.
            request = new RegisterRequest {
                Version = 1,
                InterfaceIndex = interfaceIndex,
                Instance = instance,
                Completion = Marshal.GetFunctionPointerForDelegate(RegisterCallback),
                UnicastEnabled = 0,
            };
        }

        public static BonjourRegistration TryStart(IPAddress address, uint interfaceIndex,
            string displayName, int port)
        {
            // An interface index of 0 returns null without calling native code.
            if (interfaceIndex == 0) return null;
            try {
                // Dots and backslashes become hyphens so the display name stays a single DNS
                // label, e.g. "Living.Room" gives "Living-Room._linktv._tcp.local".
                string service = displayName.Replace(".", "-").Replace("\\", "-") +
                    "._linktv._tcp.local";
                // Underscores become hyphens, then the name is mapped to ASCII, lowercased and
                // suffixed, e.g. "MY_PC" gives "my-pc.local"; names that IdnMapping rejects throw
                // ArgumentException, which is caught below.
                string host = new IdnMapping().GetAscii(Environment.MachineName.Replace('_', '-'))
                    .ToLowerInvariant() + ".local";
                uint address32 = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
                IntPtr instance = DnsServiceConstructInstance(service, host, ref address32,
                    IntPtr.Zero, (ushort)port, 0, 0, 0, IntPtr.Zero, IntPtr.Zero);
                if (instance == IntPtr.Zero) return null;
                var registration = new BonjourRegistration(instance, interfaceIndex);
                // When Register fails, it has already freed the instance and the handle.
                return registration.Register() ? registration : null;
            } catch (EntryPointNotFoundException) {
                return null;  // No Bonjour service (older Windows).
            } catch (ArgumentException) {
                return null;
            }
        }

        private bool Register()
        {
            lock (gate) {
                context = GCHandle.Alloc(this);
                request.Context = GCHandle.ToIntPtr(context);
                // The lock is held across this call, so a completion that arrives quickly waits on
                // gate until Register has returned.
                uint status = DnsServiceRegister(ref request, IntPtr.Zero);
                if (status == RequestPending) return true;
                Release();
                return false;
            }
        }

        private static void OnRegistered(uint status, IntPtr context, IntPtr result)
        {
            // The callback can run on another thread; taking gate orders it with Dispose.
            var registration = (BonjourRegistration)GCHandle.FromIntPtr(context).Target;
            lock (registration.gate) {
                registration.FreeResult(result);
                registration.registered = status == 0;
                // A failed registration releases everything; a successful one that finishes after
                // Dispose is deregistered straight away.
                if (!registration.registered) registration.Release();
                else if (registration.disposed) registration.BeginDeregister();
            }
        }

        public void Dispose()
        {
            lock (gate) {
                if (disposed) return;
                disposed = true;
                // Before registration completes, nothing is sent here; OnRegistered sees disposed
                // and deregisters.
                if (registered) BeginDeregister();
            }
        }

        private void BeginDeregister()
        {
            registered = false;
            // The deregistration completion goes to OnDeregistered, which performs the final
            // Release.
            request.Completion = Marshal.GetFunctionPointerForDelegate(DeregisterCallback);
            uint status = DnsServiceDeRegister(ref request, IntPtr.Zero);
            if (status != RequestPending) Release();
        }

        private static void OnDeregistered(uint status, IntPtr context, IntPtr result)
        {
            var registration = (BonjourRegistration)GCHandle.FromIntPtr(context).Target;
            lock (registration.gate) {
                registration.FreeResult(result);
                registration.Release();
            }
        }

        private void FreeResult(IntPtr result)
        {
            // Only a result distinct from the owned instance is freed here, so the owned instance
            // is freed once, in Release.
            if (result != IntPtr.Zero && result != request.Instance)
                DnsServiceFreeInstance(result);
        }

        private void Release()
        {
            // Clears the instance field and frees the handle; after this, the context pointer no
            // longer resolves to this object.
            DnsServiceFreeInstance(request.Instance);
            request.Instance = IntPtr.Zero;
            context.Free();
        }
    }
}
