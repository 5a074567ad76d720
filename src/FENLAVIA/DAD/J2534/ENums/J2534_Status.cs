namespace FENLAVIA.DAD.J2534.ENums
{
    /// <summary>
    /// J2534 status returned by the pass-through driver functions.
    /// </summary>
    public enum J2534_Status
    {
        STATUS_NOERROR = 0
    }
}
