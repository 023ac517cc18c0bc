namespace FenviNor.ModConfig
{
    /// <summary>
    /// What a change does to its control ("verb" of a modification file's action).
    /// </summary>
    internal enum Verb
    {
        SetFloat,
        SetInteger,
        ClickCheckbox,
        SetTableInteger,
        SelectDropdown,
    }
}
