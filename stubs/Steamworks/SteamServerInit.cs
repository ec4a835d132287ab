// Stand-in for the Steamworks API (Facepunch.Steamworks SteamServerInit): the settings a Steam
// game server starts with. It only carries them; the stand-in's SteamServer.Init never starts.
namespace Steamworks
{
    /// <summary>How a Steam game server is started.</summary>
    public struct SteamServerInit
    {
        public string ModDir;
        public string GameDescription;
        public ushort GamePort;
        public ushort QueryPort;
        public bool Secure;
        public bool DedicatedServer;
        public string VersionString;

        public SteamServerInit(string modDir, string gameDescription)
        {
            ModDir = modDir;
            GameDescription = gameDescription;
            GamePort = 27015;
            QueryPort = 27016;
            Secure = true;
            DedicatedServer = true;
            VersionString = "1.0.0.0";
        }
    }
}
