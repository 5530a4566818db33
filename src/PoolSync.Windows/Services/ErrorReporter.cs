using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using PoolSync.Desktop.Sync;
using PoolSync.Windows.Resources;
using Wpf.Ui.Controls;

namespace PoolSync.Windows.Services;

/// <summary>
/// Mostra ao utilizador um relatório de erro não tratado, com opção de copiá-lo. Existe
/// SEMPRE à mão, nunca um executável separado — um erro no app não pode depender de um
/// utilitário que tem de estar na pasta certa, e no momento em que o erro ocorre já ninguém
/// procura por ele. O relatório segue a disposição da spec: versão, estado, data, motivo.
/// </summary>
public sealed class ErrorReporter
{
    private readonly string _version;

    private readonly Func<SyncStatusKind> _currentKind;

    private readonly ILogger _log;

    /// <summary>
    /// Only one report is shown at a time, and errors that arrive while it is open are dropped. The
    /// flag resets when the dialog closes or the report fails to build.
    /// </summary>
    private bool _open;

    /// <param name="version">Versão do PoolSync no relatório.</param>
    /// <param name="currentKind">Estado atual da ponte — indica ao leitor o que o programa fazia.</param>
    public ErrorReporter(string version, Func<SyncStatusKind> currentKind, ILogger log)
    {
        this._version = version;
        this._currentKind = currentKind;
        this._log = log;
    }

    /// <summary>Monta o relatório e pede ao dispatcher da UI para o mostrar.</summary>
    public void Show(Exception ex)
    {
        if (this._open)
        {
            return;
        }
        this._open = true;
        try
        {
            string report = BuildReport(this._version, this._currentKind(), ex);
            // Dispatched so the dialog is created on the UI thread, whatever thread calls Show.
            // The dispatcher operation is not awaited.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() => this.ShowAsync(report));
        }
        catch (Exception e)
        {
            this._open = false;
            this._log.LogWarning("Não foi possível montar o relatório de erro: {Error}", e.GetType().Name);
        }
    }

    /// <summary>Relatório em texto simples; testável sem janela.</summary>
    internal static string BuildReport(string version, SyncStatusKind kind, Exception ex)
    {
        StringBuilder text = new();
        _ = text.Append("PoolSync Library ").AppendLine(version);
        _ = text.Append("Estado: ").AppendLine(kind.ToString());
        // Local time with its offset, in the invariant culture, so the format does not follow the
        // user's locale.
        _ = text.Append("Data: ").AppendLine(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
        _ = text.AppendLine();
        // ToString carries the type, message, stack trace and inner exceptions.
        _ = text.AppendLine(ex.ToString());
        return text.ToString();
    }

    private async Task ShowAsync(string report)
    {
        try
        {
            MessageBox box = new()
            {
                Title = Strings.Error_Title,
                Content = string.Format(CultureInfo.InvariantCulture, Strings.Error_Text, report),
                PrimaryButtonText = Strings.Error_CopyReport,
                CloseButtonText = Strings.Dialog_Close,
                // O erro pode chegar com a UI escondida no tray; a janela tem de se fazer ver.
                Topmost = true,
            };
            MessageBoxResult result = await box.ShowDialogAsync(false).ConfigureAwait(true);
            if (result == MessageBoxResult.Primary)
            {
                // The report is copied only when the user picks the copy button.
                System.Windows.Clipboard.SetText(report);
            }
        }
        catch (Exception e)
        {
            this._log.LogWarning("Não foi possível mostrar ou copiar o relatório de erro: {Error}", e.GetType().Name);
        }
        finally
        {
            this._open = false;
        }
    }
}
