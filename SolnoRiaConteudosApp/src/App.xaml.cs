using System.Windows;
using Forms = System.Windows.Forms;

namespace SolnoRia.Conteudos.App;

/// <summary>
/// Cria a janela e o ícone da bandeja. Com --background (o que a inicialização com o Windows grava)
/// a janela começa escondida; o timer do MainViewModel roda do mesmo jeito.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var vm = new MainViewModel();
        var window = new MainWindow(vm);
        MainWindow = window;
        // The setting defaults to true, and Set otherwise runs only when the box is toggled.
        StartupRegistration.Set(vm.StartWithWindows);

        var tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "SolnoRia Conteúdos",
            ContextMenuStrip = new Forms.ContextMenuStrip(),
            Visible = true,
        };
        tray.ContextMenuStrip.Items.Add("Abrir", null, (_, _) => { window.Show(); window.Activate(); });
        tray.ContextMenuStrip.Items.Add("Sair", null, (_, _) => { window.ReallyClose = true; window.Close(); });
        vm.Notify += (title, text) => tray.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.Info);
        // Hiding keeps the app alive; only a window that really closes ends it.
        window.Closed += (_, _) => { tray.Dispose(); Shutdown(); };

        if (!e.Args.Contains("--background")) window.Show();
    }
}
