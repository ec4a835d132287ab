/*
 * Builds the main menu and game scene asset paths from one shared folder constant.
 */
namespace FenraTix
{
    /// <summary>Canonical scene paths.</summary>
    public static class GameScenes
    {
        public const string Folder = "Assets/_Project/Scenes";
        public const string MainMenuPath = Folder + "/MainMenu.unity";
        public const string GamePath = Folder + "/Game.unity";
    }
}
