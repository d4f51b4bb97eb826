namespace CyvaNex
{
    /// <summary>
    /// The values GetProcessDpiAwareness returns.
    /// </summary>
    enum ProcessDpiAwareness
    {
        Process_DPI_Unaware = 0,
        Process_System_DPI_Aware = 1,
        Process_Per_Monitor_DPI_Aware = 2
    }
}
