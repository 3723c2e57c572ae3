// Stand-in for the WPF achievement popup WpfApplication1.exe, which is not in this repository and
// whose WPF does not run here. It prints the achievement name it is given on one line, then stays
// open, as the popup window would, until tool.exe kills it.
using System;
using System.Threading;

namespace WpfApplication1
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
