/*
 * Parses command-line options, builds the view model over a job store, shows the main window and
 * brings it to the front whenever a new job arrives.
 */
using System.Windows;
using System.Windows.Threading;

namespace VPrinter.Viewer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        string? jobs = null, open = null;
        for (int i = 0; i < e.Args.Length; i++)
        {
            switch (e.Args[i])
            {
                // A flag with no following value is ignored, as are unknown arguments; the prefix
                // increment consumes the value so it is not read as a flag.
                case "--jobs-dir" when i + 1 < e.Args.Length: jobs = e.Args[++i]; break;
                case "--job" when i + 1 < e.Args.Length: open = e.Args[++i]; break;
            }
        }

        var vm = new MainViewModel(new Core.JobStore(jobs ?? Core.JobStore.DefaultRoot));
        var win = new MainWindow { DataContext = vm };
        MainWindow = win;
        win.Show();
        vm.Initialize(open);
        vm.StartUpdateCheckOnStartup();
        vm.NewJobArrived += (_, _) => WindowActivation.BringToFront(win);
        // ApplicationIdle priority defers this until higher-priority pending dispatcher work has
        // run.
        if (open is not null)
            win.Dispatcher.BeginInvoke(() => WindowActivation.BringToFront(win), DispatcherPriority.ApplicationIdle);
    }
}
