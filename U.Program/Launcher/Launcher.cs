namespace U.Program
{
    /// <summary>
    /// The launcher: started with a clicked fensanex:// URL, it starts the main program and passes the URL on.
    /// </summary>
    public static class Launcher
    {
        public static void Main(string[] args)
        {
            StartProgram.Instance(args).StartExe();
        }
    }
}
