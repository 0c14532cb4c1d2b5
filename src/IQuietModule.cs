using System.Collections.Generic;

// Contract of an installed module assembly (QuietGuard.<Module>.dll, type <Module>Module) as the core calls it.
public interface IQuietModule {
  string Id { get; }
  void Start(string folder);
  void Stop();
  bool Allowed(string kind,string credential);
  object Invoke(string op,object arg);
  void Attach(Dictionary<string,object> payload,string credential);
  void Handle(Dictionary<string,object> reply,string credential);
}

// The remote module's screen-sharing session, as RemoteDesktop and RemoteMedia drive it.
public interface IRemoteModule {
  bool Active { get; }
  bool Connected { get; }
  bool Native { get; }
  string Status { get; }
  void Disconnect();
  void StopLocal(bool pause);
  bool Reserve(bool update);
  void Release();
}
