namespace IxriVia.Towers
{
    /// <summary>
    /// The girls, in the order GirlColors lists them. Names are save keys (girl and upgrade ids)
    /// and the integers are stored too (girlTargetModes index, effect ids), so the order stays.
    /// </summary>
    public enum GirlId
    {
        Riley,
        Val,
        Ember,
        Nova,
        Misha,
        Bambi,
        Clara,
        Jade,
        Yuki,
        Selene
    }
}
