using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

// The management cloud this installation talks to, set once with --configure-cloud.
static class CloudCredentials {
  static string FilePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"cloud.json"); } }
  public static void Save(string line) {
    var ser=new JavaScriptSerializer();
    var values=line==null ? null : ser.Deserialize<Dictionary<string,object>>(line);
    object raw; Uri origin;
    if (values==null || !values.TryGetValue("origin",out raw) || !Uri.TryCreate(raw as string,UriKind.Absolute,out origin) || (origin.Scheme!=Uri.UriSchemeHttp && origin.Scheme!=Uri.UriSchemeHttps))
      throw new ArgumentException("클라우드 주소 형식 오류");
    ComponentTransaction.Atomic(FilePath,ser.Serialize(new Dictionary<string,object>{ {"origin",origin.GetLeftPart(UriPartial.Authority)} }));
  }
  // Null when the installation was never configured.
  public static string Origin { get {
    try { return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(FilePath))["origin"] as string; }
    catch (IOException) { return null; }
  } }
}
