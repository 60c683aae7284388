// Stand-in for MEInfoWin.exe, the firmware information tool: prints the one line that the
// program reads from it, with the value of MEInfo.ReKeyCapable in the machine description.
using System;
using WindowsHost;

namespace MEInfoWin
{
    class MEInfoWin
    {
        static void Main(string[] args)
        {
            var machine = Machine.Read();
            string reKeyCapable;
            if (machine != null && machine.TryGetValue("MEInfo.ReKeyCapable", out reKeyCapable))
            {
                Console.WriteLine("Platform is re-key capable    {0}", reKeyCapable);
            }
        }
    }
}
