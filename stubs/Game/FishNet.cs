// Stand-in for FishNet's InstanceFinder: whether this machine runs the client and the server (single player: both).
namespace FishNet
{
    public static class InstanceFinder
    {
        public static bool IsClientStarted { get; set; } = true;
        public static bool IsServerStarted { get; set; } = true;
    }
}
