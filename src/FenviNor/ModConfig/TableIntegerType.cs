namespace FenviNor.ModConfig
{
    /// <summary>
    /// Dip-switch table kind of a table change: two or three switches per row.
    /// </summary>
    internal enum TableIntegerType
    {
        ds_2,
        ds_3,
    }
}
