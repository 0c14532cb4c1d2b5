// Compatibility facade for direct remote operations; the installed remote module does the work.
static class RemoteDesktop {
  static bool reserved;
  static readonly object Gate=new object();
  static IRemoteModule Host { get { return ModuleRuntime.Get("remote") as IRemoteModule; } }
  public static bool Active { get { return Host!=null && Host.Active; } }
  public static bool Connected { get { return Host==null ? DeviceAuthorization.Allowed : Host.Connected; } }
  public static string Status { get { return Host==null ? "원격 기능 미설치" : Host.Status; } }
  public static void Disconnect() { if (Host!=null) Host.Disconnect(); }
  public static void StopLocal(bool pause=false) { if (Host!=null) Host.StopLocal(pause); }
  public static bool TryReserveUpdate() { return Host==null ? Reserve() : Host.Reserve(true); }
  public static bool TryReserveLocalMaintenance() { return Host==null ? Reserve() : Host.Reserve(false); }
  static bool Reserve() { lock(Gate){ if (reserved || UpdateHealth.Pending || SupportAccess.Exists) return false; reserved=true; return true; } }
  public static void EndUpdate() { if (Host!=null) Host.Release(); else lock(Gate){ reserved=false; } }
}
