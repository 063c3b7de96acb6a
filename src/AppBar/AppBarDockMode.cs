namespace Plong.AppBar
{
    /// <summary>
    /// Bildschirmrand der AppBar. Die Reihenfolge entspricht den ABE_-Nummern der Shell.
    /// </summary>
    public enum AppBarDockMode
    {
        Left,
        Top,
        Right,
        Bottom
    }
}
