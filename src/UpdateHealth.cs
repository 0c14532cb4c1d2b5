using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

// A run started by an installer with --update-health reports itself healthy once start-up has finished.
static class UpdateHealth {
  static volatile bool pending;
  public static bool Pending { get { return pending; } }
  static string Marker { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"updates","update-health.txt"); } }
  public static void Configure(string[] args) { pending=Array.IndexOf(args,"--update-health")>=0; }
  public static void Tick() {
    if (!pending) return;
    Directory.CreateDirectory(Path.GetDirectoryName(Marker));
    ComponentTransaction.Atomic(Marker,Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)+" "+AppVersion.Current);
    pending=false;
  }
  public static void Stop() { pending=false; }
}
