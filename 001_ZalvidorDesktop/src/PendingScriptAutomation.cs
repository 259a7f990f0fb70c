// TEMPORARY placeholder, to be replaced before landing: Script (the --shot runner) and Automation
// (the pipe server for assistants) are written by other helpers. Until then no script runs and
// automation is never allowed.
namespace Zalvidor.Desktop;

static class Automation
{
    public static bool Allowed => false;
    public static void Serve() { }
    public static void SetAllowed(bool on) { }
}
