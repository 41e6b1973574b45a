namespace Ixdavan.Core;

/// <summary>Строка вывода игры или лаунчера; IsError — из stderr.</summary>
public readonly record struct LogLine(bool IsError, string Text);

/// <summary>Событие prepare клиента Horizon: доля готовности, сообщение или ошибка.</summary>
public readonly record struct PrepareEvent(double? Fraction, string? Message, string? Error);
