namespace BaseProtection.Plugin
{
    /// <summary>When field outlines are drawn on this client.</summary>
    internal enum BoundaryDisplayMode
    {
        AlwaysShow,
        ShowWithHammer,
        NeverShow
    }
}
