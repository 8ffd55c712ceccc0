// STAND-IN for DALRIVIKTerminate.exe, the program that restarts the telephony client, which is not
// part of this repository. It only prints that a restart was asked for, with its arguments.
using System;

namespace DALRIVIKTerminate
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("DALRIVIKTerminate stand-in: restart asked for with arguments: " + String.Join(" ", args));
        }
    }
}
