/// <summary>
/// Internal contract for work run by one parameterless Execute call.
/// </summary>
internal interface IExecutable
{
    void Execute();
}
