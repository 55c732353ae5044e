/// <summary>
/// Internal contract for objects that can be enabled, disabled, paused and unpaused.
/// </summary>
internal interface IControllable
{
    void Enable();
    void Disable();
    void Pause();
    void Unpause();
}
