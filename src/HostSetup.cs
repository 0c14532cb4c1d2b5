/*
 * Moves host data into an administrator folder and installs, verifies, starts or stops the Windows
 * service that runs the host executable from it. CopyData and ValidateSource walk folders and
 * refuse reparse points, overwrites, and unlisted DLLs or loader configuration files.
 * EnsureService checks the folder's protection and signed catalog, then opens or creates the
 * per-SID service through advapi32, while StopService opens only an existing one. Both pass the
 * open handle to VerifyConfiguration, which rejects a service whose type, start mode, command line
 * or account differs from what EnsureService creates, before ServiceController starts or stops it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class HostSetup {
    /// <summary>
    /// Service Control Manager entry points; SetLastError lets Marshal.GetLastWin32Error read the
    /// failure code after a zero handle is returned.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint="OpenSCManager", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", EntryPoint="OpenService", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", EntryPoint="CreateService", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern IntPtr CreateService(IntPtr manager, string name, string display, uint access, uint type, uint start, uint error, string path, string group, IntPtr tag, string dependencies, string user, string password);
    [DllImport("advapi32.dll", EntryPoint="QueryServiceConfig", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool QueryServiceConfig(IntPtr service, IntPtr config, uint length, out uint needed);
    [DllImport("advapi32.dll", EntryPoint="CloseServiceHandle")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Recursively copies source into target without overwriting; does nothing when source is
    /// absent or resolves, ignoring case, to the same full path as target.
    /// </summary>
    internal static void CopyData(string source, string target) {
        if (!Directory.Exists(source) || string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) {
            return;
        }
        HostSecurity.NoLinks(source);
        foreach (string entry in Directory.GetFileSystemEntries(source)) {
            // Each entry is checked for a reparse point, so the copy throws rather than follow a
            // link into another tree.
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("연결된 파일은 관리자 호스트로 이전하지 않습니다.");
            }
            string destination = Path.Combine(target, Path.GetFileName(entry));
            if (Directory.Exists(entry)) {
                // Subdirectories may already exist, but files must be new, so rerunning over a
                // partial copy throws at the first file already present.
                Directory.CreateDirectory(destination);
                CopyData(entry, destination);
            } else {
                if (File.Exists(destination)) {
                    throw new IOException("기존 관리자 호스트 데이터는 덮어쓰지 않습니다.");
                }
                File.Copy(entry, destination);
            }
        }
    }

    /// <summary>
    /// Throws if the top level holds any .config or .local file, or a .dll not named in
    /// SignedCatalog.Owned; a missing folder passes. Only the top level and media are scanned.
    /// </summary>
    internal static void ValidateSource(string folder) {
        if (!Directory.Exists(folder)) {
            return;
        }
        HostSecurity.NoLinks(folder);
        foreach (string entry in Directory.GetFileSystemEntries(folder)) {
            string name = Path.GetFileName(entry);
            if (name.EndsWith(".config", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && !Array.Exists(SignedCatalog.Owned, item => item == name))) {
                throw new IOException("관리자 호스트로 옮기기 전에 추가 실행 구성 파일을 확인해야 합니다: " + name);
            }
        }
        string media = Path.Combine(folder, "media");
        if (Directory.Exists(media)) {
            foreach (string file in Directory.GetFiles(media, "*.dll")) {
                // Catalog entries for this subfolder carry a forward-slash prefix, so media\x.dll
                // must be listed as media/x.dll.
                if (!Array.Exists(SignedCatalog.Owned, item => item == "media/" + Path.GetFileName(file))) {
                    throw new IOException("추가 영상 DLL은 관리자 호스트에 포함하지 않습니다.");
                }
            }
        }
    }

    /// <summary>
    /// Stops the current user's service only after its configuration matches this folder; if no
    /// such service exists, returns without doing anything.
    /// </summary>
    internal static void StopService(string folder) {
        string name = HostSecurity.ServiceName(HostSecurity.Sid);
        // 0x0001 is SC_MANAGER_CONNECT, and SERVICE_QUERY_CONFIG (also 0x0001) on the service is
        // enough for the check.
        IntPtr manager = OpenSCManager(null, null, 0x0001);
        if (manager == IntPtr.Zero) {
            throw new Win32Exception();
        }
        IntPtr service = IntPtr.Zero;
        try {
            service = OpenService(manager, name, 0x0001);
            if (service == IntPtr.Zero) {
                int error = Marshal.GetLastWin32Error();
                // 1060 is ERROR_SERVICE_DOES_NOT_EXIST.
                if (error == 1060) {
                    return;
                }
                throw new Win32Exception(error);
            }
            VerifyConfiguration(service, folder);
        } finally {
            if (service != IntPtr.Zero) {
                CloseServiceHandle(service);
            }
            CloseServiceHandle(manager);
        }
        // Both handles are already closed here; ServiceController reopens the service by name and
        // waits up to 20 seconds for it to stop.
        using (ServiceController controller = new ServiceController(name)) {
            if (controller.Status != ServiceControllerStatus.Stopped) {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }
        }
    }

    /// <summary>
    /// Mirrors the fixed head of QUERY_SERVICE_CONFIGW; its string pointers point into the same
    /// buffer, so they are read before the buffer is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct CONFIG {
        public uint type;
        public uint start;
        public uint error;
        public IntPtr binary;
        public IntPtr group;
        public uint tag;
        public IntPtr dependencies;
        public IntPtr user;
        public IntPtr display;
    }

    /// <summary>
    /// Throws unless the live service is an own-process, auto-start, LocalSystem service running
    /// the host executable in folder with --service and the current SID.
    /// </summary>
    private static void VerifyConfiguration(IntPtr service, string folder) {
        string expected = "\"" + Path.Combine(folder, "QuietGuard.HostService.exe") + "\" --service " + HostSecurity.Sid;
        uint needed;
        // The first call, with no buffer, only reports the needed size; a size outside 1 to 65536
        // bytes is refused before allocating.
        QueryServiceConfig(service, IntPtr.Zero, 0, out needed);
        if (needed < 1 || needed > 65536) {
            throw new IOException("서비스 구성 크기 오류");
        }
        IntPtr buffer = Marshal.AllocHGlobal((int)needed);
        try {
            if (!QueryServiceConfig(service, buffer, needed, out needed)) {
                throw new Win32Exception();
            }
            CONFIG config = (CONFIG)Marshal.PtrToStructure(buffer, typeof(CONFIG));
            string user = Marshal.PtrToStringUni(config.user);
            // 0x10 is SERVICE_WIN32_OWN_PROCESS and 2 is SERVICE_AUTO_START; the command line
            // comparison ignores case, and the null account passed to CreateService means
            // LocalSystem.
            if (config.type != 0x10 || config.start != 2 || !string.Equals(Marshal.PtrToStringUni(config.binary), expected, StringComparison.OrdinalIgnoreCase) || !string.Equals(user, "LocalSystem", StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("다른 서비스 구성은 변경하지 않습니다.");
            }
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Installs or reuses the service for folder and leaves it running; the protected folder, the
    /// catalog read with installation.json's product, and the core module all pass before any
    /// service call.
    /// </summary>
    internal static void EnsureService(string folder) {
        HostSecurity.VerifyProtected(folder, true);
        Dictionary<string, object> installation = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "installation.json")));
        SignedCatalog catalog = SignedCatalog.Read(Path.Combine(folder, "module-catalog.json"), (string)installation["product"]);
        if (!Array.Exists(catalog.files, f => f.path == "QuietGuard.HostService.exe")) {
            throw new IOException("서명된 보안 화면 서비스가 없습니다.");
        }
        catalog.VerifyModule(folder, "core");
        string sid = HostSecurity.Sid;
        string name = HostSecurity.ServiceName(sid);
        string bin = Path.Combine(folder, "QuietGuard.HostService.exe");
        string path = "\"" + bin + "\" --service " + sid;
        // Connect plus SC_MANAGER_CREATE_SERVICE (0x0002); the service handle asks for
        // query-config, query-status and start rights.
        IntPtr manager = OpenSCManager(null, null, 0x0001 | 0x0002);
        if (manager == IntPtr.Zero) {
            throw new Win32Exception();
        }
        IntPtr service = IntPtr.Zero;
        try {
            service = OpenService(manager, name, 0x0001 | 0x0004 | 0x0010);
            if (service == IntPtr.Zero) {
                int error = Marshal.GetLastWin32Error();
                if (error != 1060) {
                    throw new Win32Exception(error);
                }
                // Created as own-process, auto-start, normal error control, with the executable
                // path quoted so spaces in folder do not split the command line.
                service = CreateService(manager, name, "QuietGuard · 보안 화면 호스트", 0x0001 | 0x0004 | 0x0010, 0x00000010, 0x00000002, 0x00000001, path, null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero) {
                    throw new Win32Exception();
                }
            }
            // An existing service is never reconfigured; if it differs from the expected setup
            // this throws and nothing is started.
            VerifyConfiguration(service, folder);
        } finally {
            if (service != IntPtr.Zero) {
                CloseServiceHandle(service);
            }
            CloseServiceHandle(manager);
        }
        using (ServiceController controller = new ServiceController(name)) {
            if (controller.Status != ServiceControllerStatus.Running) {
                controller.Start();
            }
            // Waits even when the service was already running, and ServiceController throws after
            // 20 seconds if it is not running.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
        }
    }
}
