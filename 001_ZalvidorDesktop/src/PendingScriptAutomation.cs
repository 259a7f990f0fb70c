// TEMPORARY placeholder, to be replaced before landing: Script (the --shot runner) is written by
// another helper. Until then no script runs.
namespace Zalvidor.Desktop;

static class Script
{
    public static bool Running => false;
    public static Task Run(MainWindow w, string[] args) => Task.CompletedTask;
}
