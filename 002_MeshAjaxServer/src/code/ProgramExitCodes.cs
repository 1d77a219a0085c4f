namespace MeshAjaxServer.code
{
    /// <summary>
    /// Signal values CentralAjaxServer raises through OnSignal, the same values the message bus
    /// sends as "AjaxServerSignal": 1 restarts the main form, 2 closes it, 3 exits the program.
    /// </summary>
    public enum ProgramExitCodes
    {
        Restart = 1,
        Stop = 2,
        Exit = 3
    }
}
