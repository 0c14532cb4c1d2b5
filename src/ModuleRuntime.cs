using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

static class ModuleRuntime {
  public static readonly string[] Ids=new[]{"remote","pc","printer","network","files","maintenance"};
  static readonly Dictionary<string,IQuietModule> loaded=new Dictionary<string,IQuietModule>();
  static Dictionary<string,object> receipt;
  public static volatile bool Stopping;

  public static bool Busy { get { foreach (var m in loaded.Values) if (object.Equals(m.Invoke("busy",null),true)) return true; return false; } }
  public static bool Has(string id) { return loaded.ContainsKey(id); }
  public static IQuietModule Get(string id) { IQuietModule m; loaded.TryGetValue(id,out m); return m; }
  public static string Product { get { return receipt==null ? "remote" : (string)receipt["product"]; } }

  public static void Load(string folder) {
    var ser=new JavaScriptSerializer();
    receipt=ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(folder,"installation.json")));
    var cat=SignedCatalog.Read(Path.Combine(folder,"module-catalog.json"),Product);
    // Critical (core/remote) modules: integrity is fatal and the core version always matches the catalog.
    if (cat.version!=AppVersion.Current) throw new IOException("코어와 배포 목록 버전이 다릅니다.");
    cat.VerifyModule(folder,"core");
    if (Product!="remote") throw new IOException("원격 전용 설치 구성이 아닙니다.");
    Guid id; int gen;
    if (!Guid.TryParse(receipt["installationId"] as string,out id) || !int.TryParse(Convert.ToString(receipt["generation"]),out gen) || gen<1)
      throw new IOException("설치 정보가 손상됐습니다.");
    foreach (var raw in (IEnumerable)receipt["modules"]) {
      var name=raw as string;
      if (Array.IndexOf(Ids,name)<0 || loaded.ContainsKey(name)) throw new IOException("알 수 없는 모듈입니다.");
      if (name!="remote") throw new IOException("원격 외 기능은 설치할 수 없습니다.");
      cat.VerifyModule(folder,name);   // supply-chain integrity only for installed modules
      var suffix=name=="pc"?"Pc":char.ToUpperInvariant(name[0])+name.Substring(1);
      var assembly=Assembly.LoadFrom(Path.Combine(folder,"QuietGuard."+suffix+".dll"));
      if (assembly.GetName().Version.ToString(3)!=cat.version) throw new IOException("모듈 버전이 다릅니다.");
      var t=assembly.GetType(suffix+"Module",true);
      var module=(IQuietModule)Activator.CreateInstance(t,true);
      if (module.Id!=name) throw new IOException("모듈 식별자가 다릅니다.");
      loaded.Add(name,module);
    }
    // "원격 전담" is remote-only and must carry this version's module.
    if (loaded.Count==0 || (Product=="remote" && (loaded.Count!=1 || !Has("remote"))))
      throw new IOException("설치 기능이 없습니다.");
  }

  public static void Start(string folder) { foreach (var m in loaded.Values) m.Start(folder); }
  public static void Stop() { foreach (var m in loaded.Values) { try { m.Stop(); } catch {} } }

  public static object Inventory() {
    var source=receipt;
    var version=AppVersion.Current;
    var txRoot=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"updates","component-transaction");
    if (File.Exists(Path.Combine(txRoot,"journal.json")) && !File.Exists(Path.Combine(txRoot,"committed"))) {
      var r=Path.Combine(txRoot,"installation.json");
      if (!File.Exists(r)) return null;
      source=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(r));
      version=SignedCatalog.Read(Path.Combine(txRoot,"module-catalog.json"),(string)source["product"]).version;
    }
    var installed=new HashSet<string>();
    foreach (var raw in (IEnumerable)source["modules"]) installed.Add((string)raw);
    var modules=new List<object>();
    foreach (var m in Ids) if (installed.Contains(m)) modules.Add(new{ id=m,version=version,activeStatus="installed" });
    return new{ installationId=(string)source["installationId"],generation=Convert.ToInt32(source["generation"]),product=(string)source["product"],modules=modules.ToArray() };
  }
}
