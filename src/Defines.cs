/// <summary>
/// Holds a single compile-time string constant naming the module; the struct has no instance
/// fields.
/// </summary>
internal struct Defines
{
    public const string ModuleName = "JDFPROCESSOR";
}
