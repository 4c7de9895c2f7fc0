// Stand-in for BepInEx 5, the mod loader that hosts the plug-in (not served): only what Plugin calls, and Unity's SendMessage for the host's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
namespace BepInEx
{
 public class BepInPlugin(string GUID,string Name,string Version):Attribute{public string GUID=GUID,Name=Name,Version=Version;}
 [AttributeUsage(AttributeTargets.Class,AllowMultiple=true)]public class BepInIncompatibility:Attribute{public BepInIncompatibility(string GUID){}}
 public class ManualLogSource(string name)
 {
  public void LogInfo(object data)=>Console.WriteLine($"[Info   :{name}] {data}");
  public void LogError(object data)=>Console.WriteLine($"[Error  :{name}] {data}");
 }
 public abstract class BaseUnityPlugin
 {
  protected BaseUnityPlugin()
  {
   var info=GetType().GetCustomAttribute<BepInPlugin>();
   Config=new ConfigFile(Path.Combine("BepInEx","config",info.GUID+".cfg"));Logger=new ManualLogSource(info.Name);
  }
  public ConfigFile Config{get;}
  protected ManualLogSource Logger{get;}
  public void SendMessage(string method)=>GetType().GetMethod(method,BindingFlags.Instance|BindingFlags.NonPublic).Invoke(this,null);
 }
}
namespace BepInEx.Configuration
{
 public class ConfigFile
 {
  readonly Dictionary<(string,string),string> values=new();
  public ConfigFile(string path)
  {
   string section="";
   foreach(var raw in File.Exists(path)?File.ReadAllLines(path):[])
   {
    var line=raw.Trim();int eq=line.IndexOf('=');
    if(line.StartsWith('['))section=line.Trim('[',']');
    else if(eq>0)values[(section,line[..eq].Trim())]=line[(eq+1)..].Trim();
   }
  }
  public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,ConfigDescription description)=>
   new(){Value=values.TryGetValue((section,key),out var v)?(T)Convert.ChangeType(v,typeof(T),CultureInfo.InvariantCulture):defaultValue};
  public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description)=>Bind(section,key,defaultValue,new ConfigDescription(description,null));
 }
 public class ConfigEntry<T>{public T Value{get;set;}}
 /// <summary>
 /// In this stub the acceptable range is ignored, so a bound value outside it stays as read; in
 /// BepInEx it is clamped into the range.
 /// </summary>
 public class ConfigDescription{public ConfigDescription(string description,AcceptableValueBase acceptableValues){}}
 public abstract class AcceptableValueBase{}
 public class AcceptableValueRange<T>:AcceptableValueBase{public AcceptableValueRange(T minValue,T maxValue){}}
}
