namespace IxriVia.Core
{
    /// <summary>
    /// What the app is showing. MainMenu comes first, so it is the default and the "no session"
    /// value; the numbers are stored in scene data, so members are only ever appended.
    /// </summary>
    public enum AppMode
    {
        MainMenu,
        Gameplay,
        VN,
        Barracks,
        VideoViewer
    }
}
