using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace PoolSync.Windows.Services;

/// <summary>
/// Notificações nativas do Windows (balões do tray), para o app de integração que tem o
/// TrayIcon embutido. Este serviço só emite balões; regras de frequência e textos pertencem ao app.
/// </summary>
public sealed class NotificationService
{
    /// <summary>
    /// This stays null until the tray controller attaches its icon, and every Show before that is
    /// dropped.
    /// </summary>
    private TaskbarIcon? _icon;

    /// <summary>
    /// A later Attach replaces the earlier icon.
    /// </summary>
    internal void Attach(TaskbarIcon icon) => this._icon = icon;

    /// <summary>Mostra um balão. No-op se o tray ainda não foi inicializado ou se o Shell recusar.</summary>
    public void Show(string title, string message)
    {
        if (this._icon is null)
        {
            return;
        }
        try
        {
            this._icon.ShowNotification(title, message, NotificationIcon.Info);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Sem espaço de UI (Visibility desligada...): a notificação perde-se, o resto não.
        }
    }
}
