// Stand-in for the game that the launcher installs and starts: it only says that it runs, and from which folder.
using System;

static class FreightTrain
{
    static void Main() { Console.WriteLine("FreightTrain is running in " + Environment.CurrentDirectory); }
}
