namespace HVReplConsole
{
    /// <summary>
    /// One choice of a settings combo box; the box shows its Name and Apply stores that Name.
    /// </summary>
    class _Mode
    {
        public _Mode(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
