using System;
using System.IO;
using System.Web.Script.Serialization;

internal sealed class FeatureConfig
{
    public bool monitoring;
    public bool notifications;
    public bool cleanup;
    public bool programs;
    public bool remote=true;
}

internal static class FeatureSettings
{
    static readonly object Gate=new object();
    static string path;
    static FeatureConfig current=new FeatureConfig();
    internal static event Action Changed;

    internal static FeatureConfig Saved
    {
        get
        {
            if(SupportAccess.Exists)return new FeatureConfig{remote=SupportAccess.Available};
            lock(Gate)return Clone(current);
        }
    }
    internal static FeatureConfig Current
    {
        get{return !DeviceAuthorization.Allowed||AdminConnection.LocalRevoked?new FeatureConfig{remote=false}:Saved;}
    }
    internal static void Notify()
    {
        Action handler=Changed;if(handler!=null)handler();
    }
    static FeatureConfig Clone(FeatureConfig value)
    {
        return new FeatureConfig{remote=ModuleRuntime.Has("remote")&&value.remote,monitoring=ModuleRuntime.Has("pc")&&value.monitoring,notifications=ModuleRuntime.Has("pc")&&value.notifications,cleanup=ModuleRuntime.Has("pc")&&value.cleanup,programs=ModuleRuntime.Has("pc")&&value.programs};
    }
    internal static void Load(string folder)
    {
        path=Path.Combine(folder,"features.json");
        try{current=new JavaScriptSerializer().Deserialize<FeatureConfig>(File.ReadAllText(path))??new FeatureConfig();}
        catch{current=new FeatureConfig();}
    }
    internal static void Save(FeatureConfig value)
    {
        if(SupportAccess.Exists)throw new InvalidOperationException("일회성 지원 중에는 PC 기능을 변경할 수 없습니다.");
        lock(Gate)
        {
            if(!ModuleRuntime.Has("remote"))value.remote=current.remote;
            if(!ModuleRuntime.Has("pc")){value.monitoring=current.monitoring;value.notifications=current.notifications;value.cleanup=current.cleanup;value.programs=current.programs;}
            string next=path+".new";File.WriteAllText(next,new JavaScriptSerializer().Serialize(value),new System.Text.UTF8Encoding(false));
            if(File.Exists(path))File.Replace(next,path,null);else File.Move(next,path);
            current=new FeatureConfig{remote=value.remote,monitoring=value.monitoring,notifications=value.notifications,cleanup=value.cleanup,programs=value.programs};
        }
        Action handler=Changed;if(handler!=null)handler();
    }
}
