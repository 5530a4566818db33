using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace PoolSync.Windows.Services;

/// <summary>
/// Grava os logs da biblioteca em ficheiros diários, para investigar problemas que só
/// aparecem no computador de um cliente.
///
/// O app não pode obrigar o produto a ter ferramentas de diagnóstico. Logging, por si, é
/// algo que se liga ao ILoggerFactory; o app acrescenta a isso a escrita num
/// ficheiro porque, sem ele, um utilizador que reporta um problema só oferece um screenshot.
/// Para provider mais elaborado, ligue-o você também ao mesmo ILoggerFactory (serilog,
/// NLog…) — nada aqui o impede.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Clean-up deletes files dated seven days before today or earlier. On day 10, files for day 3
    /// and before go, and days 4 to 10 stay.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    /// <summary>
    /// Files are written as UTF-8 without a byte-order mark.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    private readonly string _dir;

    private readonly TimeProvider _time;

    private readonly LogLevel _minimum;

    private readonly Lock _lock = new();

    /// <summary>A última data em que foram apagados ficheiros antigos; uma vez por dia chega.</summary>
    private DateOnly _cleanedOn;

    /// <param name="dir">Pasta de logs; criada ao primeiro texto. Cada dia é <c>yyyy-MM-dd.log</c>.</param>
    /// <param name="time">De onde vem a data — injetável para os testes poderem caminhar na história.</param>
    /// <param name="minimum">Nível a partir do qual se grava; abaixo dele nem se formata a mensagem.</param>
    public FileLoggerProvider(string dir, TimeProvider time, LogLevel minimum = LogLevel.Information)
    {
        this._dir = dir;
        this._time = time;
        this._minimum = minimum;
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// LogLevel.None is the highest level value, so without this test it would pass every minimum.
    /// </summary>
    internal bool IsEnabled(LogLevel level) => level != LogLevel.None && level >= this._minimum;

    internal void Write(LogLevel level, string category, string message, Exception? exception)
    {
        // One instant supplies both the line's timestamp and the file's day. A line written at
        // midnight therefore always lands in the file whose date it shows.
        DateTimeOffset now = this._time.GetLocalNow();

        // The line is built before taking the lock, so formatting a long exception doesn't block
        // other writers.
        StringBuilder text = new();
        _ = text.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(' ').Append(Short(level)).Append(' ').Append(category).Append(": ").Append(message);
        if (exception is not null)
        {
            _ = text.AppendLine().Append(exception);
        }
        _ = text.AppendLine();

        using Lock.Scope scope = this._lock.EnterScope();
        try
        {
            // The folder is created on every write, so it comes back if it is deleted while the
            // app runs.
            _ = Directory.CreateDirectory(this._dir);

            DateOnly day = DateOnly.FromDateTime(now.DateTime);
            // _cleanedOn starts as the default DateOnly, so the first write of each process runs a
            // clean-up.
            if (day != this._cleanedOn)
            {
                // This is marked before deleting, so a clean-up that fails is not retried on every
                // message that day.
                this._cleanedOn = day;
                DeleteOld(now);
            }

            // Cada mensagem abre e fecha o ficheiro: o logging é raro, e fechar tudo obriga
            // o provider a ser descartável.
            File.AppendAllText(Path.Combine(this._dir, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"), text.ToString(), Utf8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sem log de log: se o disco está cheio, a lição já foi dada—a mensagem perde-se
            // em vez de o resto do programa cair por não conseguir comentar a sua falha.
        }
    }

    private void DeleteOld(DateTimeOffset now)
    {
        DateOnly cutoff = DateOnly.FromDateTime(now.DateTime).AddDays(-(int)Retention.TotalDays);
        foreach (string file in Directory.EnumerateFiles(this._dir, "*.log"))
        {
            // Only names that parse exactly as yyyy-MM-dd are candidates. Other .log files in the
            // folder are never deleted.
            if (DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day)
                && day <= cutoff)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Aberto por outro processo: fica, e tenta-se amanhã.
                }
            }
        }
    }

    /// <summary>
    /// Any level not listed, Critical included, prints as CRT. None never arrives here, because
    /// IsEnabled rejects it.
    /// </summary>
    private static string Short(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        _ => "CRT",
    };

    /// <inheritdoc />
    public void Dispose()
    {
        // Não mantém ficheiros abertos: não há nada a libertar.
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _owner;
        private readonly string _category;

        public FileLogger(FileLoggerProvider owner, string category)
        {
            this._owner = owner;
            this._category = category;
        }

        /// <summary>
        /// Scopes are not recorded. Returning null makes a caller's using block a no-op.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => this._owner.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // This is checked again because Log can be called without IsEnabled. The formatter
            // runs only for lines that will be written.
            if (this.IsEnabled(logLevel))
            {
                this._owner.Write(logLevel, this._category, formatter(state, exception), exception);
            }
        }
    }
}
