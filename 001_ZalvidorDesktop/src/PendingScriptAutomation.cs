// TEMPORARY placeholder, to be replaced before landing: Script (the --shot runner) and Automation
// (the pipe server for assistants) are written by other helpers. Until then no script runs and
// automation is never allowed.
namespace Zalvidor.Desktop;

static class Script
{
    public static bool Running => false;
    public static Task Run(MainWindow w, string[] args) => Task.CompletedTask;
}
