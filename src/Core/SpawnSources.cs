namespace BaseProtection.Core
{
    /// <summary>Where a spawn comes from; SpawnPolicy judges each source by its own rule.</summary>
    public enum SpawnSource
    {
        Biome,
        Raid,
        LocationPoint,
        PhysicalSpawner,
        BossSummon
    }

    /// <summary>MatchWorkbench honors each location point's spawnInPlayerBase flag.</summary>
    public enum LocationPointRule
    {
        Allow,
        MatchWorkbench,
        Block
    }

    public enum PhysicalSpawnerRule
    {
        Allow,
        Block
    }
}
