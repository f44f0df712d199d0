namespace IxriVia.UI
{
    /// <summary>
    /// True while a full-screen screen of the legacy HUD is open: the upgrade screen, the CG
    /// gallery or the story archive. The new HUD overlays hide, HUD clicks are dropped and
    /// Escape does not open Settings while it holds. Computed from the screens themselves, so it
    /// can never be left set by a screen that went away.
    /// </summary>
    public static class OldHudBarGate
    {
        public static bool ScreenOpen =>
            (UpgradeScreenController.Instance != null && UpgradeScreenController.Instance.IsOpen)
            || (CGGalleryController.Instance != null && CGGalleryController.Instance.IsOpen)
            || (StoryReplayController.Instance != null && StoryReplayController.Instance.IsOpen);
    }
}
