/*
 * Replaces two hard-coded limits in the Valheim dedicated server with config values, using Harmony
 * transpilers. Awake binds the config, checks the server binary and game version, then patches
 * RPC_PeerInfo and SendZDOs. In each patched method, PatchLogic swaps a constant load for a call
 * to a static getter that reads the config. Any failure throws, and the catch removes whatever
 * patches were already applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
namespace PatchedBetterNetworking
{
 internal static class PatchLogic
 {
  /// <summary>
  /// Finds a constant 10 loaded right after a GetNrOfPlayers call and right before a blt branch,
  /// and turns it into a call to the replacement getter, which leaves an int on the stack just as
  /// the constant did. Any match count other than one throws, so unknown IL is never edited.
  /// </summary>
  internal static List<CodeInstruction> PlayerLimit(IEnumerable<CodeInstruction> source,MethodInfo playerCount,MethodInfo replacement)
  {
   var code=source.ToList();int count=0;
   for(int i=1;i+1<code.Count;i++)
    if(code[i-1].Calls(playerCount)&&IsInt(code[i],10)&&(code[i+1].opcode==OpCodes.Blt||code[i+1].opcode==OpCodes.Blt_S))
    {code[i].opcode=OpCodes.Call;code[i].operand=replacement;count++;}
   if(count!=1)throw new InvalidOperationException("Unsupported RPC_PeerInfo: expected exactly one player-count comparison.");
   return code;
  }
  internal static List<CodeInstruction> QueueBudget(IEnumerable<CodeInstruction> source,MethodInfo queueSize,MethodInfo replacement)
  {
   var code=source.ToList();int admission=0,remaining=0;
   // Requires exactly one GetSendQueueSize call as a coarse check on the method's shape.
   if(code.Count(i=>i.Calls(queueSize))!=1)throw new InvalidOperationException("Unsupported SendZDOs: queue size call changed.");
   for(int i=1;i+2<code.Count;i++)
    if(IsInt(code[i],10240))
    {
     // Gate form: local 0 is loaded, then 10240, then a ble branch.
     bool left=code[i-1].opcode==OpCodes.Ldloc_0&&(code[i+1].opcode==OpCodes.Ble||code[i+1].opcode==OpCodes.Ble_S);
     // Remaining-budget form: 10240, then local 0, then sub, giving the budget minus local 0. Each
     // form must match exactly once.
     bool right=code[i+1].opcode==OpCodes.Ldloc_0&&code[i+2].opcode==OpCodes.Sub;
     if(left||right){code[i].opcode=OpCodes.Call;code[i].operand=replacement;if(left)admission++;if(right)remaining++;}
    }
   if(admission!=1||remaining!=1)throw new InvalidOperationException("Unsupported SendZDOs: expected one queue gate and one remaining-budget expression.");
   return code;
  }
  /// <summary>
  /// Accepts both the short and long forms of the constant load. Convert handles both kinds of
  /// operand.
  /// </summary>
  internal static bool IsInt(CodeInstruction instruction,int value)=>
   (instruction.opcode==OpCodes.Ldc_I4||instruction.opcode==OpCodes.Ldc_I4_S)&&Convert.ToInt32(instruction.operand)==value;
  /// <summary>
  /// Clamps to the inclusive range, e.g. Bound(200,1,127) gives 127 and Bound(0,1,127) gives 1.
  /// </summary>
  internal static int Bound(int value,int minimum,int maximum)=>Math.Max(minimum,Math.Min(maximum,value));
 }
[BepInPlugin(Id,"Patched Better Networking","0.1.2")]
[BepInIncompatibility("example_author1.BetterNetworking")]
[BepInIncompatibility("example.author2.valheim.netcompression")]
[BepInIncompatibility("com.github.exampleauthor3.Networkfix")]
[BepInIncompatibility("org.bepinex.plugins.network")]
[BepInIncompatibility("Steel.ValheimMod")]
public sealed class Plugin:BaseUnityPlugin
{
 public const string Id="local.patchedbetternetworking";
 Harmony harmony;
 /// <summary>
 /// Static because the getters called from the patched game code read them.
 /// </summary>
 static ConfigEntry<int> playerLimit,queueBudget;
 void Awake()
 {
  var enabled=Config.Bind("General","Enabled",true,"Requires restart.");
  playerLimit=Config.Bind("Dedicated Server","Player Limit",10,new ConfigDescription("Maximum accepted players. Vanilla default is 10.",new AcceptableValueRange<int>(1,127)));
  queueBudget=Config.Bind("Networking","ZDO Queue Budget Bytes",10240,new ConfigDescription("ZDO admission budget; vanilla default is 10240. Larger values can increase latency on slow connections. Does not change transport compression, rate, queue reporting or reliability.",new AcceptableValueRange<int>(2048,81920)));
  if(!enabled.Value)return;
  try
  {
   var dedicated=AccessTools.Method(typeof(ZNet),"IsDedicated",Type.EmptyTypes);
   var body=dedicated==null||dedicated.GetMethodBody()==null?null:dedicated.GetMethodBody().GetILAsByteArray();
   // Compares the IsDedicated IL against a fixed two-byte body. On a mismatch or a missing method,
   // patching is skipped with an info message rather than an error.
   if(body==null||body.Length!=2||body[0]!=0x17||body[1]!=0x2a)
   {Logger.LogInfo("Patched Better Networking disabled: this build requires the dedicated server binary.");return;}
   if(Version.CurrentVersion.ToString()!="1.0.15")throw new NotSupportedException("This build was reviewed for Valheim 1.0.15 only.");
   var peerInfo=AccessTools.Method(typeof(ZNet),"RPC_PeerInfo",new[]{typeof(ZRpc),typeof(ZPackage)});
   // ZDOPeer is non-public and is needed to pick the SendZDOs overload.
   var peerType=typeof(ZDOMan).GetNestedType("ZDOPeer",BindingFlags.NonPublic);
   var sendZdos=peerType==null?null:AccessTools.Method(typeof(ZDOMan),"SendZDOs",new[]{peerType,typeof(bool)});
   if(peerInfo==null||sendZdos==null)throw new MissingMethodException("Valheim networking patch targets changed.");
   harmony=new Harmony(Id);
   // Transpilers run inside Patch, so a PatchLogic exception is caught below.
   harmony.Patch(peerInfo,transpiler:new HarmonyMethod(typeof(Plugin),nameof(PatchPlayerLimit)));
   harmony.Patch(sendZdos,transpiler:new HarmonyMethod(typeof(Plugin),nameof(PatchQueueBudget)));
   Logger.LogInfo($"Patched Better Networking 0.1.2 installed: player limit={GetPlayerLimit()}, ZDO queue budget={GetQueueBudget()}. Vanilla transport, compression and send scheduling retained. Runtime pair testing pending.");
  }
  catch(Exception ex){if(harmony!=null)harmony.UnpatchSelf();Logger.LogError("Patched Better Networking disabled; its patches were removed: "+ex);}
 }
 /// <summary>
 /// Clamps again on every call, so out-of-range values edited into the config file still give a
 /// value in range.
 /// </summary>
 public static int GetPlayerLimit()=>PatchLogic.Bound(playerLimit.Value,1,127);
 public static int GetQueueBudget()=>PatchLogic.Bound(queueBudget.Value,2048,81920);
 static IEnumerable<CodeInstruction> PatchPlayerLimit(IEnumerable<CodeInstruction> instructions)=>
  PatchLogic.PlayerLimit(instructions,AccessTools.Method(typeof(ZNet),"GetNrOfPlayers",Type.EmptyTypes),AccessTools.Method(typeof(Plugin),nameof(GetPlayerLimit)));
 static IEnumerable<CodeInstruction> PatchQueueBudget(IEnumerable<CodeInstruction> instructions)=>
  PatchLogic.QueueBudget(instructions,AccessTools.Method(typeof(ISocket),"GetSendQueueSize",Type.EmptyTypes),AccessTools.Method(typeof(Plugin),nameof(GetQueueBudget)));
 void OnDestroy(){if(harmony!=null)harmony.UnpatchSelf();}
}
}
