// Stand-in for the Valheim 1.0.15 dedicated server (a game's server, not rebuilt): only what Plugin calls,
// with method bodies in the IL shapes that Plugin checks and transpiles.
public static class Version{public static string CurrentVersion="1.0.15";}
public class ZRpc{public string Error;}
public class ZPackage{}
public interface ISocket{int GetSendQueueSize();}
public class ZSocket:ISocket{public int Queued;public int GetSendQueueSize()=>Queued;}
public class ZNet
{
 int players;
 public bool IsDedicated()=>true;
 public int GetNrOfPlayers()=>players;
 public void RPC_PeerInfo(ZRpc rpc,ZPackage pkg){if(GetNrOfPlayers()>=10){rpc.Error="ErrorFull";return;}players++;}
}
public class ZDOMan
{
 class ZDOPeer{public ISocket socket;}
 public int SendTo(ISocket socket)=>SendZDOs(new ZDOPeer{socket=socket},false);
 int SendZDOs(ZDOPeer peer,bool flush)
 {
  int queued=peer.socket.GetSendQueueSize();
  if(!flush&&queued>10240)return 0;
  int room=10240-queued;
  return room<2048?0:room;
 }
}
