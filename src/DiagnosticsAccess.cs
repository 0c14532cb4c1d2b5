using System;
using System.Security.Cryptography;
using System.Text;

// Optional diagnostics reuse the existing device credential; a revoked connection has no diagnostics credential.
static class DiagnosticsAccess {
  public static string Fingerprint(string credential) {
    if (string.IsNullOrEmpty(credential)) return "";
    using (var sha=SHA256.Create())
      return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("QuietGuard:diagnostics:v1:"+credential)));
  }
  public static string Credential() {
    try {
      if (SupportAccess.Exists || AdminConnection.LocalRevoked || !AdminConnection.HasRegistration()) return null;
      var c=AdminConnection.Configuration();
      return (string)c["deviceId"]+(string)c["deviceKey"];
    } catch { return null; }
  }
}
