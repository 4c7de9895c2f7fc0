// The host's part: BepInEx creates the plug-in, Unity calls Awake; players join, ZDOs go out; then it unloads.
using System;
var plugin=new PatchedBetterNetworking.Plugin();plugin.SendMessage("Awake");
// args[0] is the number of joins to attempt; args[1] is the socket's queued bytes.
int n=int.Parse(args[0]);var net=new ZNet();
for(int i=0;i<n;i++)net.RPC_PeerInfo(new ZRpc(),new ZPackage());
Console.WriteLine($"{net.GetNrOfPlayers()} of {n} players joined");
Console.WriteLine($"{new ZDOMan().SendTo(new ZSocket{Queued=int.Parse(args[1])})} bytes of ZDOs sent");
plugin.SendMessage("OnDestroy");
