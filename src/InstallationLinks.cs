/*
 * Manages the per-user install path in the registry, the Startup and Start-menu shell shortcuts,
 * and the app's embedded fonts. ExistingFolder finds the current install by trying, in order, a
 * running copy of the executable in the same session, the InstallPath registry value, and the
 * Startup shortcut's target. Register records the folder and, for a fresh install, creates missing
 * shortcuts through the shell link COM object, moving onto an STA thread when needed. Migrate
 * repoints shortcuts that targeted an old folder. AppFonts loads two embedded font resources once,
 * registers them with GDI and a private collection, and creates Fonts from them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Diagnostics.Eventing.Reader;
using System.Threading;

internal static partial class InstallationLinks
{
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER holding the InstallPath value.
    /// </summary>
    const string RegistryPath = @"Software\QuietGuard";
    /// <summary>
    /// Shortcut path in the current user's Startup folder, recomputed on each access.
    /// </summary>
    static string Startup { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "QuietGuard.lnk"); } }

    /// <summary>
    /// Returns null when none of the three sources yields a folder.
    /// </summary>
    internal static string ExistingFolder()
    {
        // 같은 세션의 실행 중 파일을 저장된 주소보다 먼저 읽어 예전 설치 위치에 되살아나지 않게 한다.
        foreach (Process item in Process.GetProcessesByName("QuietGuard"))
        {
            // Each Process is disposed; any exception reading a process's session or main module
            // just skips that process.
            using (item)
            try
            {
                // Only processes in the caller's session count, so another signed-in user's copy
                // is ignored.
                if (item.SessionId != Process.GetCurrentProcess().SessionId) continue;
                string file = item.MainModule.FileName;
                if (string.Equals(Path.GetFileName(file), "QuietGuard.exe", StringComparison.OrdinalIgnoreCase))
                    return Path.GetDirectoryName(file);
            }
            catch { }
        }
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                string value = key == null ? null : key.GetValue("InstallPath") as string;
                // The stored value is used only if it is a rooted path to an existing folder.
                if (!string.IsNullOrEmpty(value) && Path.IsPathRooted(value) && Directory.Exists(value))
                    return Path.GetFullPath(value);
            }
        }
        catch { }
        try
        {
            // Target throws for a missing or unreadable shortcut; the catch turns that into
            // falling through to null.
            string target = Target(Startup);
            if (File.Exists(target) && string.Equals(Path.GetFileName(target), "QuietGuard.exe", StringComparison.OrdinalIgnoreCase))
                return Path.GetDirectoryName(target);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Saves a shortcut to the executable in folder, with folder as working directory and the icon
    /// file there at index 0, replacing any shortcut already at path.
    /// </summary>
    internal static void Create(string path, string folder, string arguments)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The COM object is released in finally even if a setter or Save fails.
        object raw = new ShellLink();
        try
        {
            IShellLinkW link = (IShellLinkW)raw;
            link.SetPath(Path.Combine(folder, "QuietGuard.exe"));
            link.SetWorkingDirectory(folder);
            link.SetArguments(arguments);
            link.SetDescription("QuietGuard");
            link.SetIconLocation(Path.Combine(folder, "QuietGuard.ico"), 0);
            ((IPersistFile)raw).Save(path, true);
        }
        finally { Marshal.FinalReleaseComObject(raw); }
    }

    /// <summary>
    /// Loads the shortcut file and returns its target path; the 32768-character buffer allows long
    /// paths.
    /// </summary>
    internal static string Target(string path)
    {
        object raw = new ShellLink();
        try
        {
            ((IPersistFile)raw).Load(path, 0);
            StringBuilder value = new StringBuilder(32768);
            ((IShellLinkW)raw).GetPath(value, value.Capacity, IntPtr.Zero, 0x4u);
            return value.ToString();
        }
        finally { Marshal.FinalReleaseComObject(raw); }
    }

    /// <summary>
    /// Always records the folder in the registry; shortcuts are created only when fresh is true and
    /// only where none exists yet.
    /// </summary>
    internal static void Register(string folder, bool fresh)
    {
        // 바로가기 COM 객체는 STA 스레드에서 다룬다.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            Exception failure = null;
            // Off an STA thread the method reruns itself on a background STA thread and waits up
            // to 5 seconds; a timeout throws while the worker may still run, and the worker's
            // error is rethrown as the inner exception.
            Thread worker = new Thread(delegate()
            {
                try { Register(folder, fresh); }
                catch (Exception error) { failure = error; }
            });
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            if (!worker.Join(5000)) throw new IOException("바로가기 설정 시간 초과");
            if (failure != null) throw new IOException("바로가기 설정 실패", failure);
            return;
        }

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            key.SetValue("InstallPath", Path.GetFullPath(folder), RegistryValueKind.String);
        if (!fresh) return;
        if (!File.Exists(Startup)) Create(Startup, folder, string.Empty);
        string program = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QuietGuard.lnk");
        // The Start-menu shortcut starts the app with --dashboard, the Startup one with no
        // arguments.
        if (!File.Exists(program)) Create(program, folder, "--dashboard");
    }

    internal static bool StartupMatches(string folder)
    {
        // Compares the Startup target with the executable in folder, ignoring case; any error
        // counts as no match.
        try { return File.Exists(Startup) && string.Equals(Target(Startup), Path.Combine(folder, "QuietGuard.exe"), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    internal static void Migrate(string source, string target, bool fresh)
    {
        // Evaluated before anything changes, so it reflects whether Startup pointed at the old
        // folder.
        bool startup = fresh || StartupMatches(source);
        // Passing false here only writes the registry path; the shortcuts are handled below.
        Register(target, false);
        // 예전 폴더를 가리키던 바로가기는 새 폴더를 가리키도록 다시 만든다.
        if (startup) Create(Startup, target, string.Empty);
        string program = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QuietGuard.lnk");
        // The Start-menu shortcut is rewritten only on a fresh move or when it targeted the old
        // folder's executable.
        if (fresh || (File.Exists(program) && string.Equals(Target(program), Path.Combine(source, "QuietGuard.exe"), StringComparison.OrdinalIgnoreCase)))
            Create(program, target, "--dashboard");
    }

    /// <summary>
    /// Declaration order sets the vtable slots for this IUnknown interface, so members must not be
    /// reordered or removed.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, IntPtr data, uint flags);
        void GetIDList(out IntPtr id);
        void SetIDList(IntPtr id);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}

internal static class AppFonts
{
    /// <summary>
    /// Private collection holding the two loaded faces; the families are read from it once in the
    /// static constructor.
    /// </summary>
    static readonly PrivateFontCollection Collection = new PrivateFontCollection();
    /// <summary>
    /// Holds the unmanaged font buffers so they stay referenced while the fonts are in use.
    /// </summary>
    static readonly List<IntPtr> Memory = new List<IntPtr>();
    static readonly FontFamily Regular;
    static readonly FontFamily Bold;

    [DllImport("gdi32.dll", EntryPoint = "AddFontMemResourceEx")]
    static extern IntPtr AddFontMemResourceEx(IntPtr data, uint length, IntPtr reserved, ref uint count);

    /// <summary>
    /// Runs once on first use; a name containing "Bold" selects the bold family and anything else
    /// the regular one. If either is missing the type initializer fails and later use of AppFonts
    /// fails with it.
    /// </summary>
    static AppFonts()
    {
        Load("QuietGuard.Font.Regular");
        Load("QuietGuard.Font.Bold");
        foreach (FontFamily family in Collection.Families)
        {
            if (family.Name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0) Bold = family;
            else Regular = family;
        }
        if (Regular == null || Bold == null) throw new InvalidOperationException("앱 글꼴을 불러오지 못했습니다.");
    }

    static void Load(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null) throw new InvalidOperationException("앱 글꼴이 포함되지 않았습니다.");
            // Read may return fewer bytes than asked, so the loop keeps reading until the buffer
            // is full or the stream ends.
            byte[] data = new byte[stream.Length];
            int offset = 0;
            int read;
            while ((read = stream.Read(data, offset, data.Length - offset)) > 0) offset += read;
            IntPtr memory = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, memory, data.Length);
            uint count = 0;
            // The font is registered with GDI from the same unmanaged copy before it is added to
            // the private collection; a zero handle means GDI rejected it.
            if (AddFontMemResourceEx(memory, (uint)data.Length, IntPtr.Zero, ref count) == IntPtr.Zero)
                throw new InvalidOperationException("앱 글꼴 등록에 실패했습니다.");
            Collection.AddMemoryFont(memory, data.Length);
            Memory.Add(memory);
        }
    }

    internal static Font Create(float size, bool bold = false)
    {
        // Boldness comes from choosing the bold family, so the style stays Regular; size is in
        // points.
        return new Font(bold ? Bold : Regular, size, FontStyle.Regular, GraphicsUnit.Point);
    }
}
