using Photon.Pun;

static class Net
{
    public static void SetOwner(PhotonView view, bool local, int actor) => view.OwnerActorNr = local ? 0 : actor;
    public static void Join(string room) { }
}
