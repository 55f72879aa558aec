/*
 * Serializable exception for failed terminal connections, with a shared message for an empty
 * device GUID.
 */
using System;

namespace TerminalService.Sdk.Exceptions;

/// <summary>
/// Исключения при ошибке подключения к терминалу
/// </summary>
[Serializable]
public class TerminalConnectException : Exception
{
    /// <summary>
    /// Callers can pass this text to a constructor; being const, its value is copied into their
    /// compiled code.
    /// </summary>
    public const string EmptyDeviceGuidMessage =
        "Не удалось подключиться: идентификатор терминала не задан (пустой GUID). Укажите непустой DeviceGuid в конфигурации SDK или переопределите его до вызова Connect.";

    public TerminalConnectException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException.
    /// </summary>
    public TerminalConnectException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
