namespace ImgTagSynchronizer
{
    /// <summary>
    /// Starts the program: hands the command-line arguments to CommandHelper and runs it.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            CommandHelper.args = args;
            CommandHelper.Update();
        }
    }
}
