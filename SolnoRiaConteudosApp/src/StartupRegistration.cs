using Microsoft.Win32;

namespace SolnoRia.Conteudos.App;

/// <summary>
/// Igual ao WhatsApp: abrir com o Windows (HKCU ...\Run). Com ela marcada, o app inicia em
/// segundo plano.
/// </summary>
public static class StartupRegistration
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SolnoRiaConteudos";

    /// <summary>
    /// Idempotent: enabling rewrites the same value name, and disabling tolerates a value that is
    /// already gone.
    /// </summary>
    public static void Set(bool enabled)
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(Key, writable: true);
            // If the Run key cannot be opened, the startup option silently stays as it was.
            if (run is null) return;
            if (enabled)
                // Caminho do executável; --background abre escondido.
                run.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --background");
            else
                run.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Falhar em gravar a opção de inicialização não impede o uso do app.
        }
    }
}
