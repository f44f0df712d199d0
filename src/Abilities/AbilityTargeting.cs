namespace IxriVia.Abilities
{
    /// <summary>
    /// How a girl's ability picks its point. Instant fires at once from its tower with no ground
    /// click. GroundCircle and GroundWall wait for a click on the ground, shown as a circle of
    /// indicatorRadius or a box of indicatorHalfExtents.
    /// </summary>
    public enum AbilityTargeting
    {
        Instant,
        GroundCircle,
        GroundWall
    }
}
