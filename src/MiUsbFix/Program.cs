/*
 * Routes a Windows desktop program by its command-line arguments. A pending update handoff is
 * checked first, then a "--verify" diagnostic that writes a report file, then an
 * "--issue-activation" command, and otherwise a GUI limited to one instance per user session. The
 * diagnostic checks several things in order: that an optional custom host resolves only to the
 * server address, that a local port answers, that a credential can be read, that the public port
 * is closed before a tunnel starts, reachable while it runs, and closed again soon after it is
 * disposed. PublicAddress supplies and validates that custom host. RedirectedDevices enumerates
 * present Windows devices through SetupAPI and returns sorted display names of USB functions found
 * beneath devices of one bus service.
 */
using System;
using System.Windows.Forms;
using EvroMex;

namespace MiUsbFix
{
    internal static class Program
    {
        /// <summary>
        /// Read from Pilot.Server once, when the type is initialised. It is the fallback display
        /// address and the target of the before and after port probes.
        /// </summary>
        private static readonly string AdministrativeServerAddress = Pilot.Server;

        [STAThread]
        private static int Main(string[] arguments) { return Run(arguments); }

        /// <summary>
        /// Returns the process exit code. The command-line modes are checked before the mutex, so
        /// they run even while the GUI is open and never create a window.
        /// </summary>
        private static int Run(string[] arguments)
        {
            // A non-null value means the updater handled this invocation, and that value becomes
            // the exit code.
            int? handoff = Updater.ApplyIfRequested(arguments);
            if (handoff != null) return handoff.Value;

            // Argument counts must match exactly; "--verify" with extra arguments falls through to
            // the GUI path. Main is synchronous, so it blocks until the diagnostic finishes.
            if (arguments.Length == 2 && arguments[0] == "--verify")
                return Verify(arguments[1]).GetAwaiter().GetResult();

            if (arguments.Length == 3 && arguments[0] == "--issue-activation")
            {
                // Any exception, including from reading the token, goes to standard error as its
                // message only and gives exit code 1.
                try { Activation.Issue(arguments[1], arguments[2], Pilot.ReadToken()); return 0; }
                catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
            }

            bool createdNew;
            // The Local\ prefix scopes the mutex to the current session. The using block holds it
            // until the window closes, so a second launch sees createdNew false.
            using (new System.Threading.Mutex(true, @"Local\MI-USBFIX-pilot", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("O ALMERIO já está aberto neste usuário do Windows.", "ALMERIO");
                    return 1;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Runs only after the mutex is held. A true result ends the process with 0 without
                // showing the window.
                if (Updater.TryUpdateOnStartup(arguments)) return 0;
                using (var window = new MainWindow()) Application.Run(window);
            }
            return 0;
        }

        /// <summary>
        /// Writes one line per passed step and returns 0 only if every step passes. Any exception
        /// inside the try is logged as a failure line and returns 1.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> Verify(string reportPath)
        {
            // CreateNew throws if the report file already exists. That happens outside the try, so
            // the exception leaves Verify instead of producing exit code 1. The encoding is UTF-8
            // without a byte-order mark.
            using (var log = new System.IO.StreamWriter(new System.IO.FileStream(reportPath, System.IO.FileMode.CreateNew), new System.Text.UTF8Encoding(false)))
            {
                // Each line reaches the file at once, so the steps logged before a failure
                // survive.
                log.AutoFlush = true;
                try
                {
                    string host = PublicAddress.Load();
                    // A null host, meaning no valid custom name was found, skips the DNS check,
                    // and probes then use the server address.
                    if (host != null && !await PublicAddress.PointsToPilot(host))
                        throw new InvalidOperationException("O nome personalizado não resolve para o IPv4 do piloto.");
                    string displayAddress = host ?? AdministrativeServerAddress;
                    if (!await Pilot.TcpAvailable("127.0.0.1", Pilot.UsbPort, 2000))
                        throw new InvalidOperationException("USB Redirector indisponível em 127.0.0.1:32038.");
                    log.WriteLine("USB Redirector disponível em 127.0.0.1:32038.");
                    // The result is discarded; the call only throws if the credential cannot be
                    // read.
                    Pilot.ReadToken();
                    log.WriteLine("Credencial do Windows disponível.");
                    // If the port is already open before the tunnel starts, the later open and
                    // closed probes would prove nothing, so the diagnostic stops.
                    if (await Pilot.TcpAvailable(AdministrativeServerAddress, Pilot.PublicPort, 1300))
                        throw new InvalidOperationException("A porta pública já tem um túnel ativo. Encerre-o antes de rodar o diagnóstico.");
                    using (var tunnel = new Tunnel())
                    {
                        await tunnel.StartAsync();
                        log.WriteLine("FRP autenticado via TLS e proxy registrado na VPS.");
                        // Probes the custom host, if any, while the tunnel is up, with a 3500 ms
                        // timeout.
                        if (!await Pilot.TcpAvailable(displayAddress, Pilot.PublicPort, 3500))
                            throw new InvalidOperationException("O endereço público do piloto está inacessível nesta rede.");
                        log.WriteLine("O notebook alcançou " + PublicAddress.Format(host) + " com o túnel ativo.");
                    }
                    // After the tunnel is disposed, makes up to 5 probes, each with a 1000 ms
                    // timeout and a 300 ms pause. The worst case is about 5 × 1300 = 6500 ms
                    // before it fails.
                    for (int probe = 0; probe < 5; probe++)
                    {
                        if (!await Pilot.TcpAvailable(AdministrativeServerAddress, Pilot.PublicPort, 1000))
                        {
                            log.WriteLine("A porta pública fechou ao desligar o túnel.");
                            return 0;
                        }
                        await System.Threading.Tasks.Task.Delay(300);
                    }
                    throw new InvalidOperationException("A porta pública permaneceu acessível após encerrar o agente.");
                }
                catch (Exception exception)
                {
                    log.WriteLine("Falha no diagnóstico. " + exception.Message);
                    return 1;
                }
            }
        }
    }

    /// <summary>
    /// Reads the optional custom public host name and checks it against the pilot's address and
    /// public port, the same ones the diagnostic in Program probes.
    /// </summary>
    internal static class PublicAddress
    {
        private static readonly string AdministrativeServerAddress = Pilot.Server;
        private const int AdministrativePort = Pilot.PublicPort;
        /// <summary>
        /// The embedded manifest resource read when no profile file exists.
        /// </summary>
        private const string Resource = "PILOT.PUBLIC-HOST";
        /// <summary>
        /// When this file exists it takes priority over the resource.
        /// </summary>
        private static readonly string Settings = System.IO.Path.Combine(Pilot.Profile, "public-host.txt");
        /// <summary>
        /// Matches one DNS label of 1 to 63 lowercase letters, digits or hyphens that does not
        /// start or end with a hyphen. \A and \z anchor the whole string and, unlike $, reject a
        /// trailing newline.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Label = new System.Text.RegularExpressions.Regex(@"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\z");

        /// <summary>
        /// If the file exists, its normalised content is returned even when that is null; there is
        /// no fallback to the resource then. Only I/O or access errors fall through to the
        /// resource, and a missing resource yields null.
        /// </summary>
        public static string Load()
        {
            try { if (System.IO.File.Exists(Settings)) return NormalizeHost(System.IO.File.ReadAllText(Settings)); }
            catch (System.IO.IOException) {}
            catch (UnauthorizedAccessException) {}

            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            {
                if (stream == null) return null;
                using (var reader = new System.IO.StreamReader(stream)) return NormalizeHost(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Gives "host:port", using the server address when host is null and always the
        /// invariant-culture public port.
        /// </summary>
        public static string Format(string host)
        {
            return host == null ? AdministrativeServerAddress + ":" + AdministrativePort.ToString(System.Globalization.CultureInfo.InvariantCulture) : host + ":" + AdministrativePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a lowercase ASCII host name or null. For example, " Host.Example.com.:&lt;public
        /// port&gt;" becomes "host.example.com". A different port suffix leaves the colon in place,
        /// and the later checks reject it.
        /// </summary>
        public static string NormalizeHost(string input)
        {
            string value = (input ?? "").Trim();
            string suffix = ":" + AdministrativePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The port is stripped before the trailing dot, so "name.:port" also reduces to
            // "name".
            if (value.EndsWith(suffix, StringComparison.Ordinal)) value = value.Substring(0, value.Length - suffix.Length);
            if (value.EndsWith(".", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 1);
            // IdnMapping turns Unicode labels into their "xn--" ASCII form and throws
            // ArgumentException on invalid input, which maps to null.
            try { value = new System.Globalization.IdnMapping().GetAscii(value).ToLowerInvariant(); }
            catch (ArgumentException) { return null; }
            // 253 characters is the DNS name limit. CheckHostName reports IP literals as IPv4 or
            // IPv6 rather than Dns, so they are rejected here.
            if (value.Length > 253 || System.Uri.CheckHostName(value) != System.UriHostNameType.Dns) return null;
            string[] labels = value.Split('.');
            // Requires at least two labels, each matching Label, and a last label with at least
            // one letter, so "host.123" is rejected.
            if (labels.Length < 2 || !Array.TrueForAll(labels, label => Label.IsMatch(label))
                || !System.Linq.Enumerable.Any(System.Linq.Enumerable.Last(labels), char.IsLetter)) return null;
            return value;
        }

        /// <summary>
        /// True only if the lookup finishes within 4500 ms, returns at least one address, and every
        /// address is IPv4 and equal to the server string. One IPv6 record makes it false.
        /// Exceptions other than SocketException propagate to the caller.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> PointsToPilot(string host)
        {
            try
            {
                var lookup = System.Net.Dns.GetHostAddressesAsync(host);
                var completed = await System.Threading.Tasks.Task.WhenAny(lookup, System.Threading.Tasks.Task.Delay(4500)).ConfigureAwait(false);
                // On timeout the lookup is left running and its result is ignored.
                if (!ReferenceEquals(completed, lookup)) return false;
                var addresses = await lookup.ConfigureAwait(false);
                return addresses.Length != 0 && Array.TrueForAll(addresses,
                    ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.ToString() == AdministrativeServerAddress);
            }
            catch (System.Net.Sockets.SocketException) { return false; }
        }
    }

    /// <summary>
    /// Finds devices whose service equals RedirectorBus, then names the present USB functions that
    /// have one of them as an ancestor.
    /// </summary>
    internal static class RedirectedDevices
    {
        private const string RedirectorBus = "ttechusbdbus";
        /// <summary>
        /// The handle value SetupDiGetClassDevs returns on failure.
        /// </summary>
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);
        /// <summary>
        /// The SetupAPI DIGCF_PRESENT and DIGCF_ALLCLASSES flags: present devices of every class,
        /// which is why no class GUID is passed.
        /// </summary>
        private const uint PresentDevices = 0x00000006;
        private const uint ServiceProperty = 4;
        private const uint FriendlyNameProperty = 12;
        private const uint DescriptionProperty = 0;
        /// <summary>
        /// String type checked for device properties; registry properties are instead checked for
        /// REG_SZ (1).
        /// </summary>
        private const uint StringPropertyType = 18;

        /// <summary>
        /// The layout must match the native device-info record. Size is set from Marshal.SizeOf, so
        /// the UIntPtr field keeps it right for both 32-bit and 64-bit processes.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct DeviceInfo
        {
            public uint Size;
            public Guid Class;
            public uint Instance;
            public UIntPtr Reserved;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct PropertyKey
        {
            public Guid Format;
            public uint Id;
        }

        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classId, string enumerator, IntPtr parent, uint flags);

        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr list, uint index, ref DeviceInfo device);

        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr list, ref DeviceInfo device, uint property,
            out uint type, [System.Runtime.InteropServices.Out] byte[] buffer, uint capacity, out uint required);

        [System.Runtime.InteropServices.DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceProperty(IntPtr list, ref DeviceInfo device, ref PropertyKey key,
            out uint type, [System.Runtime.InteropServices.Out] byte[] buffer, uint capacity, out uint required, uint flags);

        [System.Runtime.InteropServices.DllImport("setupapi.dll")]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr list);

        [System.Runtime.InteropServices.DllImport("cfgmgr32.dll")]
        private static extern uint CM_Get_Parent(out uint parent, uint instance, uint flags);

        [System.Runtime.InteropServices.DllImport("cfgmgr32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint CM_Get_Device_ID(uint instance, System.Text.StringBuilder id, int capacity, uint flags);

        public static string[] ReadNames()
        {
            IntPtr list = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, PresentDevices);
            if (list == InvalidHandle) return new string[0];
            try
            {
                var presentDevices = new System.Collections.Generic.List<DeviceInfo>();
                var redirectors = new System.Collections.Generic.HashSet<uint>();
                // One 1024-byte buffer is shared by every property read. A longer value makes the
                // call fail, and the property is then treated as missing.
                var buffer = new byte[1024];
                var device = new DeviceInfo { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DeviceInfo)) };
                // The loop ends when enumeration returns false past the last device.
                for (uint index = 0; SetupDiEnumDeviceInfo(list, index, ref device); index++)
                {
                    presentDevices.Add(device);
                    if (string.Equals(ReadRegistryProperty(list, ref device, ServiceProperty, buffer), RedirectorBus,
                        StringComparison.OrdinalIgnoreCase)) redirectors.Add(device.Instance);
                }
                // Without any bus device, no device can qualify.
                if (redirectors.Count == 0) return new string[0];

                // Keep only remote USB functions; ordinary laptop peripherals are excluded.
                var names = new System.Collections.Generic.List<string>();
                var id = new System.Text.StringBuilder(512);
                foreach (DeviceInfo candidate in presentDevices)
                {
                    // Copied because a foreach variable cannot be passed by ref.
                    device = candidate;
                    // Skips the bus devices themselves, devices whose ID cannot be read, non-USB
                    // or interface-level IDs, and devices with no bus ancestor.
                    if (redirectors.Contains(device.Instance)
                        || CM_Get_Device_ID(device.Instance, id, id.Capacity, 0) != 0
                        || !IsUsbDevice(id.ToString()) || !IsRedirected(device.Instance, redirectors)) continue;
                    string service = ReadRegistryProperty(list, ref device, ServiceProperty, buffer);
                    // Hubs are skipped, so only the functions plugged into them are listed.
                    if (string.Equals(service, "usbhub", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(service, "usbhub3", StringComparison.OrdinalIgnoreCase)) continue;
                    // Uses the first non-empty of three sources, then a fixed placeholder, so
                    // every qualifying device adds exactly one entry.
                    string name = ReadBusName(list, ref device, buffer) ?? ReadRegistryProperty(list, ref device, FriendlyNameProperty, buffer)
                        ?? ReadRegistryProperty(list, ref device, DescriptionProperty, buffer);
                    names.Add(name ?? "Dispositivo USB");
                }
                // Sorted case-insensitively in the current culture; duplicate names are kept.
                names.Sort(StringComparer.CurrentCultureIgnoreCase);
                return names.ToArray();
            }
            finally { SetupDiDestroyDeviceInfoList(list); }
        }

        /// <summary>
        /// "USB\VID_1&amp;PID_2&amp;MI_01\x" has &amp;MI_ before the instance separator, so it is
        /// an interface and returns false. "USB\VID_1&amp;PID_2\a&amp;MI_b" has it after the
        /// separator and returns true. With no second backslash, IndexOf gives -1 and any &amp;MI_
        /// passes.
        /// </summary>
        private static bool IsUsbDevice(string id)
        {
            if (!id.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase)) return false;
            int interfaceIndex = id.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase);
            return interfaceIndex < 0 || interfaceIndex > id.IndexOf('\\', 4);
        }

        /// <summary>
        /// Walks up the parent chain and stops when CM_Get_Parent fails at the root or returns the
        /// same instance.
        /// </summary>
        private static bool IsRedirected(uint instance, System.Collections.Generic.HashSet<uint> buses)
        {
            while (CM_Get_Parent(out uint parent, instance, 0) == 0 && parent != instance)
            {
                if (buses.Contains(parent)) return true;
                instance = parent;
            }
            return false;
        }

        /// <summary>
        /// Reads the device property identified by this fixed key and accepts only string-typed
        /// values.
        /// </summary>
        private static string ReadBusName(IntPtr list, ref DeviceInfo device, byte[] buffer)
        {
            var key = new PropertyKey { Format = new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), Id = 4 };
            uint required;
            uint type;
            if (!SetupDiGetDeviceProperty(list, ref device, ref key, out type, buffer, (uint)buffer.Length, out required, 0) || type != StringPropertyType)
                return null;
            return Decode(buffer, required);
        }

        private static string ReadRegistryProperty(IntPtr list, ref DeviceInfo device, uint property, byte[] buffer)
        {
            uint required, type;
            // Accepts only REG_SZ values, so other registry types yield null.
            if (!SetupDiGetDeviceRegistryProperty(list, ref device, property, out type, buffer, (uint)buffer.Length, out required) || type != 1)
                return null;
            return Decode(buffer, required);
        }

        private static string Decode(byte[] buffer, uint size)
        {
            // Decodes UTF-16 up to the reported size, capped at the buffer length, and strips
            // trailing NULs and whitespace. An empty result becomes null, so the caller's ?? chain
            // tries the next source.
            string value = System.Text.Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length)).TrimEnd('\0');
            value = value.Trim();
            return value.Length > 0 ? value : null;
        }
    }
}
