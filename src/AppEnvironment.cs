namespace SelleLix.RevitPlugin
{
    /// <summary>
    /// Selects which deployment the plugin targets.
    /// </summary>
    public enum AppEnvironment
    {
        Production,
        Staging,
        Local
    }
}
