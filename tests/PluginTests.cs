/*
 * Exercises the plug-in end to end. Each test writes a config file into a fresh temporary working
 * directory and loads the plug-in through Awake. It then drives the stub server's join and ZDO
 * send paths, unloads the plug-in through OnDestroy and checks that vanilla behaviour returns.
 * Dispose calls OnDestroy again after every test.
 */
using System;
using System.IO;
using System.Reflection.Emit;
using HarmonyLib;
using PatchedBetterNetworking;
using Xunit;
public class PluginTests:IDisposable
{
 Plugin plugin;
 void Start(string cfg)
 {
  // The config path is relative to the current directory, so a new temp directory keeps tests from
  // reading each other's files.
  Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
  Directory.CreateDirectory("BepInEx/config");File.WriteAllText($"BepInEx/config/{Plugin.Id}.cfg",cfg);
  plugin=new Plugin();plugin.SendMessage("Awake");
 }
 static int Join(int n){var net=new ZNet();for(int i=0;i<n;i++)net.RPC_PeerInfo(new ZRpc(),new ZPackage());return net.GetNrOfPlayers();}
 static int Send(int queued)=>new ZDOMan().SendTo(new ZSocket{Queued=queued});
 public void Dispose()=>plugin.SendMessage("OnDestroy");
 [Fact]public void PlayerLimitIsRaisedAndUnloadRestoresVanilla()
 {
  Start("[Dedicated Server]\nPlayer Limit = 12");
  Assert.Equal(12,Join(13));
  plugin.SendMessage("OnDestroy");
  Assert.Equal(10,Join(13));
 }
 [Fact]public void QueueBudgetIsRaisedAndUnloadRestoresVanilla()
 {
  Start("[Networking]\nZDO Queue Budget Bytes = 20480");
  // A queue of 15000 under a 20480 budget leaves 20480-15000=5480, which is at least 2048, so 5480
  // is sent; under vanilla's 10240 cap the same queue sends 0.
  Assert.Equal(5480,Send(15000));
  plugin.SendMessage("OnDestroy");
  Assert.Equal(0,Send(15000));
 }
 [Fact]public void SettingsDisableOrAreBounded()
 {
  Start("[General]\nEnabled = false\n[Dedicated Server]\nPlayer Limit = 12");
  Assert.Equal(10,Join(13));
  Start("[Dedicated Server]\nPlayer Limit = 500");
  Assert.Equal(127,Plugin.GetPlayerLimit());
 }
 [Fact]public void RefusesOtherVersionAndChangedIL()
 {
  // The version is set to 1.0.14 so the plug-in refuses it, and output is captured for the
  // assertion; finally restores both even if Start throws.
  var log=new StringWriter();var console=Console.Out;Console.SetOut(log);Version.CurrentVersion="1.0.14";
  try{Start("");}finally{Version.CurrentVersion="1.0.15";Console.SetOut(console);}
  Assert.Contains("disabled; its patches were removed: System.NotSupportedException",log.ToString());
  Assert.False(Harmony.HasAnyPatches(Plugin.Id));
  var queueSize=AccessTools.Method(typeof(ISocket),"GetSendQueueSize");
  // A bare call, constant and return lacks the shape both transformers look for, so each must
  // throw.
  var code=new[]{new CodeInstruction(OpCodes.Callvirt,queueSize),new CodeInstruction(OpCodes.Ldc_I4,10240),new CodeInstruction(OpCodes.Ret)};
  Assert.Throws<InvalidOperationException>(()=>PatchLogic.PlayerLimit(code,queueSize,queueSize));
  Assert.Throws<InvalidOperationException>(()=>PatchLogic.QueueBudget(code,queueSize,queueSize));
 }
}
