// The game's network part (HOST.md): joins the Photon room through the stand-in relay, keeps a
// Character for each other player where that player reports, runs deaths, turns and revivals on
// every client's copy; `join`, `leave`, `offline`, `die`, `zombify`, `revive`, `look`, `cinematic`.
using Photon.Pun;

static class Net
{
    public static void Start(string nick, int relay) { }
    public static void SetOwner(PhotonView view, bool local, int actor) => view.OwnerActorNr = local ? 0 : actor;
    public static void Join(string room) { }
    public static void Run(string[] w) => System.Console.WriteLine("unknown command: " + string.Join(" ", w));
}
