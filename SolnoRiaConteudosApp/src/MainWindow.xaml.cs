using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace SolnoRia.Conteudos.App;

/// <summary>
/// Janela principal. Fechar a janela pode apenas escondê-la quando o app fica em segundo plano.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Setting Text raises TextChanged, so a stored value of 7 is shown and written back as 4.
        ParallelBox.Text = Math.Clamp(vm.ParallelValue, 1, 4).ToString();

        // Categories are grouped by their Group property in the default view.
        CollectionViewSource.GetDefaultView(vm.Categories).GroupDescriptions.Add(new PropertyGroupDescription("Group"));

        Loaded += async (_, _) => await vm.StartAsync();

        // Para capturas de README: JANELA REAL, renderizada normalmente e depois posicionada fora da
        // tela (X negativo). Nunca transparente/mínima: isso gera imagens
        // que não refletem a cara do app.
        if (Environment.GetEnvironmentVariable("SOLNORIA_CONTEUDOS_OFFSCREEN") == "1")
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -5000;
            Top = 100;
            ShowActivated = false;
        }

        // Captura de README: SOLNORIA_CONTEUDOS_TAB=download|settings abre na seção pedida.
        var tab = Environment.GetEnvironmentVariable("SOLNORIA_CONTEUDOS_TAB");
        if (tab == "download") NavDownload.IsChecked = true;
        else if (tab == "settings") NavSettings.IsChecked = true;
    }

    public bool ReallyClose { get; set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling keeps the window alive so it can be shown again; ReallyClose bypasses this
        // for a real exit.
        if (!ReallyClose && _vm.KeepsInBackground)
        {
            e.Cancel = true;   // o X apenas esconde a janela
            Hide();
        }
        else base.OnClosing(e);
    }

    private async void Login_Click(object sender, RoutedEventArgs e) =>
        await _vm.LoginCommand.ExecuteAsync(PasswordBox.Password);

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter respects CanExecute, and the login is started without being awaited.
        if (e.Key == Key.Enter && _vm.LoginCommand.CanExecute(PasswordBox.Password))
            _vm.LoginCommand.ExecuteAsync(PasswordBox.Password);
    }

    // TextChanged = qualquer edição do campo (digitar, colar, as setinhas) persiste e aplica na hora
    private void ParallelBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text that is not a number, or falls outside 1–4 such as "0" or "5", is ignored and the
        // last valid value stays.
        if (int.TryParse(ParallelBox.Text, out var n) && n is >= 1 and <= 4)
            _vm.ParallelValue = n;
    }
}
