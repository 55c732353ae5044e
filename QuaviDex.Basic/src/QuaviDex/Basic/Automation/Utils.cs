namespace QuaviDex.Basic.Automation
{
    /// <summary>
    /// Receives the project file path passed to OpenZensazaProject.
    /// </summary>
    public delegate void OpenZensazaProjectFileHandler(string zensazaProjectFilePath);
    public delegate void StartPrintHandler();
}
