namespace DrariTro.Messages;

/// <summary>Asks the open popup to close with Result (TemperaturePopupViewModel).</summary>
public record ClosePopupMessage(bool Result);

/// <summary>Asks the focused entry to give up focus, so the keyboard closes before the camera opens.</summary>
public record UnfocusMessage;

/// <summary>Stops the GPS tracking; sent on the "ServiceStopped" token.</summary>
public record StopServiceMessage;
