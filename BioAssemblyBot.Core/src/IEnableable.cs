/// <summary>
/// Internal contract exposing a settable Enabled flag.
/// </summary>
internal interface IEnableable
{
    bool Enabled { get; set; }
}
