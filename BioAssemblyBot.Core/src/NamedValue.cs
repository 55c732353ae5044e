/// <summary>
/// Mutable pair of a string name and an int value, copied on assignment.
/// </summary>
internal struct NamedValue
{
    public string Name;
    public int Value;
}
