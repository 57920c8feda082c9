// Stand-in for the USB rocket launcher on the monitoring server: Fire() records the shot as one
// line on standard output and reports it fired.
using System;

public class RocketLauncher
{
    public bool Fire()
    {
        Console.WriteLine("RocketLauncher: fired at {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
        return true;
    }
}
