namespace FourPortViewer
{
    /// <summary>
    /// a command group, from a row of Config\CommandGroupsList.txt
    /// </summary>
    public class CommandGroup
    {
        public string Name;

        public CommandGroup(string[] cells)
        {
            Name = cells[0];
        }
    }
}
