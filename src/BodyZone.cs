namespace LimbsPlus
{
    /// <summary>
    /// The seven body zones, in the order every per-zone array of Main is indexed by.
    /// </summary>
    public enum BodyZone
    {
        Head,
        Thorax,
        Stomach,
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg
    }
}
