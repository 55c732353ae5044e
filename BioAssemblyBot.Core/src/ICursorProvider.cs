/// <summary>
/// Internal contract that hands out an ICursor for stepping through items.
/// </summary>
internal interface ICursorProvider
{
    ICursor GetCursor();
}
