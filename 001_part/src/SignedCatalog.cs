using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

// Product core that reads an already signed catalog.
sealed class CatalogFile { public string path; public string module; public string sha256; public long size; }
sealed class SignedCatalog {
  public int schema; public string product; public string version; public string platform; public string arch;
  public string signature; public CatalogFile[] files;
  // Only "remote" is a released product.
  public static readonly string[] Modules=new[]{"remote","pc","printer","network","files","maintenance"};
  public static readonly string[] Owned=new[]{"QuietGuard.exe","QuietGuard.HostService.exe","QuietGuard.ico","FONT-LICENSE.txt","QuietGuard.Remote.dll","media/qgmedia.dll","media/datachannel.dll","media/THIRD-PARTY-NOTICES.txt","QuietGuard.Pc.dll","QuietGuard.Printer.dll","QuietGuard.Network.dll","QuietGuard.Files.dll","QuietGuard.Maintenance.dll"};
  internal string Canonical() {
    var b=new StringBuilder("QuietGuard-catalog-v2\n");
    b.Append(schema+"\n"+product+"\n"+version+"\n"+platform+"\n"+arch+"\n");
    foreach (var f in files.OrderBy(f=>f.path,StringComparer.Ordinal)) b.Append(f.module+"\t"+f.path+"\t"+f.size.ToString(CultureInfo.InvariantCulture)+"\t"+f.sha256+"\tcore\n");
    return b.ToString();
  }
  internal static SignedCatalog Read(string path,string product) { if (new FileInfo(path).Length>65536) throw new IOException("설치 목록이 너무 큽니다."); return Parse(File.ReadAllText(path),product); }
  internal static SignedCatalog Parse(string text,string product) {
    if (text.Length>65536) throw new IOException("설치 목록이 너무 큽니다.");
    var c=new JavaScriptSerializer().Deserialize<SignedCatalog>(text);
    Version v;
    if (c==null || c.schema!=2 || c.product!=product || !new[]{"remote","multi"}.Contains(c.product) || !Version.TryParse(c.version,out v) || v.ToString(3)!=c.version || c.platform!="windows" || c.arch!="x64" || c.files==null || c.files.Length<3 || c.files.Length>Owned.Length)
      throw new IOException("서명된 설치 목록 형식 오류");
    var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var f in c.files) { if (f==null || !Owned.Contains(f.path) || !seen.Add(f.path) || f.size<1 || f.size>64L*1024*1024 || !Regex.IsMatch(f.sha256??"","\\A[a-f0-9]{64}\\z") || Owner(f.path)!=f.module || (c.product=="remote" && f.module!="core" && f.module!="remote")) throw new IOException("설치 파일 소유권 오류"); }
    foreach (var core in new[]{"QuietGuard.exe","QuietGuard.ico","FONT-LICENSE.txt"}) if (!seen.Contains(core)) throw new IOException("코어 파일 누락");
    foreach (var module in Modules) if (c.files.Any(f=>f.module==module)) foreach (var p in Owned.Where(p=>Owner(p)==module)) if (!seen.Contains(p)) throw new IOException("모듈 파일 누락");
    if (c.product=="remote" && !c.files.Any(f=>f.module=="remote")) throw new IOException("원격 모듈 누락");
    using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("QuietGuard.Update.PublicKey")) {
      if(stream==null) throw new IOException("검증 공개키가 없습니다.");
      using(var reader=new StreamReader(stream)) using(var rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(reader.ReadToEnd()); if(!rsa.VerifyData(Encoding.UTF8.GetBytes(c.Canonical()),"SHA256",Convert.FromBase64String(c.signature))) throw new IOException("배포 서명이 일치하지 않습니다."); }
    }
    return c;
  }
  internal static string Owner(string path) {
    if (path=="QuietGuard.exe" || path=="QuietGuard.HostService.exe" || path=="QuietGuard.ico" || path=="FONT-LICENSE.txt") return "core";
    if (path=="QuietGuard.Remote.dll" || path=="media/qgmedia.dll" || path=="media/datachannel.dll" || path=="media/THIRD-PARTY-NOTICES.txt") return "remote";
    foreach (var module in Modules) if (path=="QuietGuard."+(module=="pc"?"Pc":char.ToUpperInvariant(module[0])+module.Substring(1))+".dll") return module;
    return null;
  }
  internal static string Hash(string path) { using(var sha=SHA256.Create()) using(var input=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant(); }
  internal void VerifyFile(string folder,CatalogFile file) { var p=Path.Combine(folder,file.path); if (!File.Exists(p) || (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0 || new FileInfo(p).Length!=file.size || Hash(p)!=file.sha256) throw new IOException("설치 파일 검증 실패: "+file.path); }
  internal void VerifyModule(string folder,string module) { var files=this.files.Where(f=>f.module==module).ToArray(); if(files.Length==0) throw new IOException("서명 목록에 모듈이 없습니다."); foreach(var f in files) VerifyFile(folder,f); }
}
