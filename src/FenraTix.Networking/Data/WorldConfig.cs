namespace FenraTix.Networking.Data;

/// <summary>Which worlds a dedicated server keeps, and how its own one is made.</summary>
public sealed class WorldConfig
{
   /// <summary>The name of the world the server runs.</summary>
   public string ActiveWorld { get; set; } = "world";

   /// <summary>A save in the active world's own folder to resume from.</summary>
   public string StartSave { get; set; } = "";

   /// <summary>The seed for a newly created active world.</summary>
   public ulong NewWorldSeed { get; set; }

   /// <summary>The half-size of a newly created world.</summary>
   public int NewWorldHalfSize { get; set; } = 2048;

   /// <summary>Minutes between autosaves.</summary>
   public int AutosaveMinutes { get; set; } = 5;
}
