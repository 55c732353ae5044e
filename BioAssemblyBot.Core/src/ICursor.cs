/// <summary>
/// Internal cursor that advances with MoveNext, returns the current item untyped, and resets.
/// </summary>
internal interface ICursor
{
    bool MoveNext();
    object GetCurrent();
    void Reset();
}
