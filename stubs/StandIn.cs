// Stand-in program: takes the place of the PCL launcher, the .NET runtime installers and the
// ndp48 installer on this machine. It records its own file name and its arguments (on stdout
// and in the file named by STANDIN_LOG, else standin.log in the temp folder) and exits 0.
using System;
using System.IO;

class StandIn
{
    static void Main(string[] args)
    {
        string line = DateTime.Now.ToString("HH:mm:ss") + " " + Path.GetFileName(typeof(StandIn).Assembly.Location) + " " + string.Join(" ", args);
        Console.WriteLine(line);
        string log = Environment.GetEnvironmentVariable("STANDIN_LOG");
        File.AppendAllText(string.IsNullOrEmpty(log) ? Path.Combine(Path.GetTempPath(), "standin.log") : log, line + Environment.NewLine);
    }
}
