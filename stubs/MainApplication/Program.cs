using System;

namespace MainApplication
{
    /// <summary>
    /// Stand-in for the main application's executable: it carries a product version for the
    /// license client to read and, while it waits for Enter, blocks a release. It does nothing else.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Console.ReadLine();
        }
    }
}
