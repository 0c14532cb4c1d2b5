static class RemoteMedia {
  public static bool Available { get { var h=ModuleRuntime.Get("remote") as IRemoteModule; return h!=null && h.Native; } }
}
