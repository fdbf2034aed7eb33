namespace MineTec.Models
{
    /// <summary>
    /// Display names of the tools the mod depends on.
    /// </summary>
    public static class NorviViaModelsAppNames
    {
        public const string UE4SS = "UE4SS";
    }
}
